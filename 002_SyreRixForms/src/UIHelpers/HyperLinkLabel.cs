/*
 * A Label subclass with an empty constructor, adding no behavior of its own.
 */
using Xamarin.Forms;

namespace SyreRix.Forms.UIHelpers
{
    public class HyperLinkLabel : Label
    {
        public HyperLinkLabel()
        {
        }
    }
}
