/*
 * Contract for validation behaviors: the change handler runs the validity check, which shows its
 * outcome through SetUIState, and GetErrorText supplies the message to display.
 */
using System;
using Xamarin.Forms;

// ReSharper disable once CheckNamespace
namespace SyreRix.Forms.Behaviors
{
    public abstract class BaseBehavior<T> : Behavior<T> where T : BindableObject
    {
        public abstract void HandleChanged(object sender, EventArgs e);

        public abstract bool GetIsValid(T bindable);

        public abstract string GetErrorText(T bindable);

        public abstract void SetUIState(T bindable, bool isValid);
    }
}
