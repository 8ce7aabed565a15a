/*
 * Turns an Entry's text red whenever it cannot be read as a floating-point number, re-checking on
 * every text change while attached. The TextChanged subscription made on attach is removed on
 * detach, so the Entry stops calling into the behavior once it is detached.
 */
using System;
using Xamarin.Forms;

// ReSharper disable once CheckNamespace
namespace SyreRix.Forms.Behaviors
{
    public class NumericValidationBehavior : BaseBehavior<Entry>
    {
        protected override void OnAttachedTo(Entry bindable)
        {
            bindable.TextChanged += HandleChanged;
            base.OnAttachedTo(bindable);
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            bindable.TextChanged -= HandleChanged;
            base.OnDetachingFrom(bindable);
        }

        public override void HandleChanged(object sender, EventArgs e)
        {
            GetIsValid((Entry)sender);
        }

        public override bool GetIsValid(Entry bindable)
        {
            // float.TryParse uses the current culture, so "4.2" passes where the decimal separator
            // is a dot, while null or empty text fails and turns the text red.
            var isValid = float.TryParse(bindable.Text, out _);

            SetUIState(bindable, isValid);

            return isValid;
        }

        public override void SetUIState(Entry bindable, bool isValid)
        {
            bindable.TextColor = isValid ? Color.Default : Color.Red;
        }

        public override string GetErrorText(Entry bindable)
        {
            return "Field must have a numeric value";
        }
    }
}
