using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace GarvaNex
{
    public static class filecrypt
    {
        /// <summary>
        /// This text is turned into UTF-16 bytes, two per character, and used as both key and IV.
        /// The IV must match the 16-byte block, so the text must stay 8 characters long. Changing
        /// it makes files encrypted earlier unreadable, and IsEncrypted then reports false for
        /// them.
        /// </summary>
        static String fprint = "CHANGEME";    //key used for the file encryption

        //This static method determines wether the passed file is encrypted or not.
        //It decrypts the file and compares its first bytes with the signature.
        public static bool IsEncrypted(String inputFile)
        {
            String fileFingerprint = fprint;
            
            //Declare cipher objects
            UnicodeEncoding UE = new UnicodeEncoding();
            byte[] key = UE.GetBytes(fileFingerprint);

            //Declare streams for reading and writing
            FileStream fsCrypt = null;
            try {
                fsCrypt = new FileStream(inputFile, FileMode.Open, FileAccess.Read);

                //Declare a cipher "instance"
                RijndaelManaged RMCrypto = new RijndaelManaged();
                //  Declare a crypto stream
                //  This performs must of the decription on the fly
                CryptoStream cs = new CryptoStream(fsCrypt, RMCrypto.CreateDecryptor(key, key), CryptoStreamMode.Read);

                //read as many bytes as the signature holds.  
                MemoryStream buff = new MemoryStream();
  
                byte[] signature = getencodedsignature();
                int sigLen = signature.Length;
                int data;
                // The byte is read before sigLen is tested, so one byte past the signature is
                // consumed and dropped. The drain loop below reads the rest anyway.
                while ((data = cs.ReadByte()) != -1  && sigLen > 0)
                {
                    buff.WriteByte((byte)data);
                    sigLen--;                    
                }

                // Reading to the end makes the decryptor check the final padding. A plain file, or
                // one made with another key, usually throws there, and the catch returns false.
                while (!((data = cs.ReadByte()) == -1))
                {

                }
                fsCrypt.Close();
                cs.Close();

                buff.Seek(0, SeekOrigin.Begin);

                byte[] datas = buff.ToArray();

                // A file whose plaintext is shorter than the signature, including an empty one,
                // yields fewer bytes and is reported as not encrypted.
                if (signature.Length == datas.Length)
                {
                    if (signature.SequenceEqual(datas))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else //buffered data lenght is less than the signature... file is not encrypted!
                {
                    return false;
                }
            } catch
            {
                // Any failure, including a missing file, counts as not encrypted.
                if (fsCrypt != null)
                    if (fsCrypt.CanRead)
                        fsCrypt.Close();

                return false;
            }
        }

        //this returns the file signature. It's encoded in utf-8.
        static byte[] getencodedsignature()
        {
            // These 9 UTF-8 bytes are written before the content and encrypted with it, so they
            // only show up after decryption. Both DecryptFile overloads drop exactly this many
            // leading bytes.
            String thissign = "!=!enc!=!"; //this should never change since is used to check back!
            return Encoding.UTF8.GetBytes(thissign);
        }


        //This is the function that encrypts the file copying it byte by byte from input to output file
        public static bool EncryptFile(String inputFile , String outputFile)
        {
           try
            {
                String fileFingerprint = fprint;
                //Declare cipher objects
                UnicodeEncoding UE = new UnicodeEncoding();
                byte[] key = UE.GetBytes(fileFingerprint);

                //Declare streams for reading and writing
                string fileDest = outputFile;
                // outputFile is created or truncated before inputFile is opened, so the two paths
                // must differ or the source is emptied first.
                FileStream fsCrypt = new FileStream(fileDest, FileMode.Create);

                //Declare a cipher "instance"
                RijndaelManaged RMCrypto = new RijndaelManaged();
                //  Declare a crypto stream
                //  This performs must of the encription on the fly
                CryptoStream cs = new CryptoStream(fsCrypt, RMCrypto.CreateEncryptor(key, key), CryptoStreamMode.Write);

                FileStream origstream = new FileStream(inputFile, FileMode.Open, FileAccess.Read);

                //it is the first thing we need to write
                byte[] signature = getencodedsignature();


                // The signature must go first, because IsEncrypted and the decrypt methods look
                // for it at the start of the plaintext.
                cs.Write(signature, 0, signature.Length);

                //copy the origin file char by char
                int data;
                while (!((data = origstream.ReadByte()) == -1))
                    cs.WriteByte((byte)data);

                //close the streamas
                origstream.Close();
                // Closing cs writes the final padded block and also closes fsCrypt. Closing
                // fsCrypt first would leave that block unwritten.
                cs.Close();
                fsCrypt.Close();
                return true;
            } catch (Exception ex)
            {
                // Failures are only written to debug output; callers learn of them through the
                // false result.
                string error = ex.Message;
                System.Diagnostics.Debug.WriteLine(error);
                return false;
            }

        }


        //This function decrypt the input file into the ouput file. 
        //It copies from input to output, char by char. While copying it drops the encoded signature.
        public static void DecryptFile(String inputFile ,String outputFile)
        {
     
            //Declare cipher objects
            String fileFingerprint = fprint;
            UnicodeEncoding UE = new UnicodeEncoding();
            byte[] key = UE.GetBytes(fileFingerprint);

            //Declare streams for reading and writing
            FileStream fsCrypt = new FileStream(inputFile, FileMode.Open, FileAccess.Read);

            //Declare a cipher "instance"
            RijndaelManaged RMCrypto = new RijndaelManaged();
            //  Declare a crypto stream
            //  This performs must of the decription on the fly
            CryptoStream cs = new CryptoStream(fsCrypt, RMCrypto.CreateDecryptor(key, key), CryptoStreamMode.Read);

            //open the file in the destination path
            FileStream destintationstream = new FileStream(outputFile, FileMode.Create);

            //remind that the file starts with is encoded siignature: we need to drop it and start saving from the second sequence of chars.
            byte[] signature = getencodedsignature();
            // The leading bytes are dropped without being compared to the signature, so callers
            // check IsEncrypted first. Nothing is caught here: a wrong key or plain input throws,
            // possibly after part of outputFile has been written.
            int sigLen = signature.Length;

            //....The body of the file ie the data......
            int dataencoded;
            while ((dataencoded = cs.ReadByte()) != -1)
            {
                //drop the signature!
                if (sigLen == 0)
                    destintationstream.WriteByte((byte)dataencoded);
                else
                    sigLen--;
            }

            //Close the destination streams
            destintationstream.Close();

            //Close the two crypt streams
            cs.Close();
            fsCrypt.Close();

   
        }

        public static MemoryStream DecryptFile(String inputFile)
        {

            //Declare cipher objects
            String fileFingerprint = fprint;
            UnicodeEncoding UE = new UnicodeEncoding();
            byte[] key = UE.GetBytes(fileFingerprint);

            //Declare streams for reading and writing
            FileStream fsCrypt = new FileStream(inputFile, FileMode.Open, FileAccess.Read);

            //Declare a cipher "instance"
            RijndaelManaged RMCrypto = new RijndaelManaged();
            //  Declare a crypto stream
            //  This performs must of the decription on the fly
            CryptoStream cs = new CryptoStream(fsCrypt, RMCrypto.CreateDecryptor(key, key), CryptoStreamMode.Read);

            // The whole plaintext is held in memory. The returned stream is rewound to position 0
            // and belongs to the caller.
            MemoryStream buffer = new MemoryStream();
            //remind that the file starts with is encoded siignature: we need to drop it and start saving from the second sequence of chars.
            byte[] signature = getencodedsignature();
            int sigLen = signature.Length;

            //....The body of the file ie the data......
            int dataencoded;
            while ((dataencoded = cs.ReadByte()) != -1)
            {
                //drop the signature!
                if (sigLen == 0)
                    buffer.WriteByte((byte)dataencoded);
                else
                    sigLen--;
            }

            //Close the crypt streams
            cs.Close();
            fsCrypt.Close();
            buffer.Seek(0, SeekOrigin.Begin);
            return buffer;


        }
    }
}
