/*
 * Declares a one-value page type enum and an empty layout class.
 */
namespace MelraRen.BookEditor.Controls.CS
{
    public enum PageTypes { Book }

    public class PageLayout
    {
    }
}
