/*
 * Provides two required-field behaviors that follow one pattern. Each subscribes to its control's
 * change event on attach and re-validates on every change. While the field is empty, each tints
 * the control's background translucent red, and it sets the background back to transparent once
 * the field is valid. The Entry version checks the text, and the Picker version checks the
 * selection.
 */
using System;
using Xamarin.Forms;

// ReSharper disable once CheckNamespace
namespace SyreRix.Forms.Behaviors
{
    public class EntryRequiredValidationBehavior : BaseBehavior<Entry>
    {
        protected override void OnAttachedTo(Entry bindable)
        {
            bindable.TextChanged += HandleChanged;
            base.OnAttachedTo(bindable);
        }

        public override void HandleChanged(object sender, EventArgs e)
        {
            GetIsValid((Entry)sender);
        }

        public override bool GetIsValid(Entry bindable)
        {
            // Whitespace-only text such as "   " counts as missing, the same as null or empty.
            var isValid = !string.IsNullOrWhiteSpace(bindable.Text);

            SetUIState(bindable, isValid);

            return isValid;
        }

        public override void SetUIState(Entry bindable, bool isValid)
        {
            // FromRgba takes each component in the 0–1 range, so this is red at 20% opacity, and
            // the text stays readable over it.
            bindable.BackgroundColor = isValid ? Color.Transparent : Color.FromRgba(1, 0, 0, 0.2);
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            bindable.TextChanged -= HandleChanged;
            base.OnDetachingFrom(bindable);
        }

        public override string GetErrorText(Entry bindable)
        {
            return "Field is required";
        }
    }

    public class PickerRequiredValidationBehavior : BaseBehavior<Picker>
    {
        protected override void OnAttachedTo(Picker bindable)
        {
            bindable.SelectedIndexChanged += HandleChanged;
            base.OnAttachedTo(bindable);
        }

        public override void HandleChanged(object sender, EventArgs e)
        {
            GetIsValid((Picker)sender);
        }

        public override bool GetIsValid(Picker bindable)
        {
            // SelectedIndex is -1 when nothing is selected, so any index from 0 upward passes.
            var isValid = bindable.SelectedIndex > -1;

            SetUIState(bindable, isValid);

            return isValid;
        }

        public override void SetUIState(Picker bindable, bool isValid)
        {
            bindable.BackgroundColor = isValid ? Color.Transparent : Color.FromRgba(1, 0, 0, 0.2);
        }

        protected override void OnDetachingFrom(Picker bindable)
        {
            bindable.SelectedIndexChanged -= HandleChanged;
            base.OnDetachingFrom(bindable);
        }

        public override string GetErrorText(Picker bindable)
        {
            return "Field is required";
        }
    }
}
