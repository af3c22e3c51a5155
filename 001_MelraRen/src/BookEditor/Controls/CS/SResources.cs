/*
 * Holds the editor's menu icons and placeholder photo as public static image fields, each built
 * from a file in the controls assembly's Images resources.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelraRen.BookEditor.Controls.CS
{
    /// <summary>
    /// The editor's shared images: the 16 px menu icons and the placeholder photo.
    /// </summary>
    public static class SResources
    {
        /// <summary>
        /// These initializers run before the class is first used, so each image is created then and
        /// shared by every reader of the field.
        /// </summary>
        public static ImageSource elimina_b = Load("delete.png");
        public static ImageSource taglia_b = Load("cut.png");
        public static ImageSource copia_b = Load("copy.png");
        public static ImageSource portaavanti_b = Load("bringtofront.gif");
        public static ImageSource portadietro_b = Load("sendtoback.gif");
        public static ImageSource default_h = Load("default_h.png");

        static ImageSource Load(string name)
        {
            return new BitmapImage(new Uri("/MelraRen.BookEditor.Controls.CS;component/Images/" + name, UriKind.Relative));
        }
    }
}
