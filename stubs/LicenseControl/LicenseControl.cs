// Stand-in for the page-editor vendor's licence check (LicenseControl), which cannot be had.
// It keeps the user, key and product it is given, and always refuses: isActivated() is false.
namespace MelraRen.BookEditor.Controls.CS
{
    public static class LicenseControl
    {
        static string _user = "", _key = "", _product = "";

        public static void SetUserPassword(string user, string key)
        {
            _user = user;
            _key = key;
        }

        public static void SetProduct(string product)
        {
            _product = product;
        }

        public static string GetUsername()
        {
            return _user;
        }

        public static bool isActivated()
        {
            return false;
        }
    }
}
