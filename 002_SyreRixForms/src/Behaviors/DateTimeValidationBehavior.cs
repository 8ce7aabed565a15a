using Xamarin.Forms;

// ReSharper disable once CheckNamespace
namespace SyreRix.Forms.Behaviors
{
    /// <summary>
    /// Has no members and derives from no behavior, so it cannot be attached to a control.
    /// </summary>
    public class DateTimeValidationBehavior
    {
    }
}
