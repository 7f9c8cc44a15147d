/*
 * Restricts what a PasswordBox accepts to text that matches RegularExpression. Once attached, it
 * checks each typed chunk and each paste through ValidateText. Typing is blocked by marking the
 * preview event handled, and pasting by cancelling the paste command.
 */
using System;
using System.Text.RegularExpressions;

using Microsoft.Xaml.Behaviors;

using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace CytaVel
{
    public class PasswordBoxInputRegExBehaviour : Behavior<PasswordBox>
    {
        /// <summary>
        /// The default ".*" matches any text, so the box stays unrestricted until a pattern is set.
        /// </summary>
        public static readonly DependencyProperty RegularExpressionProperty =
            DependencyProperty
            .Register(nameof(RegularExpression),
                             typeof(string),
                             typeof(PasswordBoxInputRegExBehaviour),
                             new FrameworkPropertyMetadata(".*"));

        public string RegularExpression
        {
            get => (string)GetValue(RegularExpressionProperty);
            set => SetValue(RegularExpressionProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            AssociatedObject.PreviewTextInput += PreviewTextInputHandler;
            DataObject.AddPastingHandler(AssociatedObject, PastingHandler);
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            AssociatedObject.PreviewTextInput -= PreviewTextInputHandler;
            DataObject.RemovePastingHandler(AssociatedObject, PastingHandler);
        }

        private void PreviewTextInputHandler(object sender, TextCompositionEventArgs e)
        {
            string text = e.Text;

            // Only the newly typed characters are tested, not the whole password; a handled event
            // keeps them out of the box.
            e.Handled = !ValidateText(text);
        }

        private void PastingHandler(object sender, DataObjectPastingEventArgs e)
        {
            // A paste that carries no text format is cancelled too, so only validated text can be
            // pasted.
            if (e.DataObject.GetDataPresent(DataFormats.Text))
            {
                string text = Convert.ToString(e.DataObject.GetData(DataFormats.Text));

                if (!ValidateText(text)) e.CancelCommand();
            }
            else e.CancelCommand();
        }

        private bool ValidateText(string text)
        {
            // IsMatch succeeds if the pattern matches anywhere in the text, so the pattern needs ^
            // and $ anchors to constrain every character.
            return new Regex(RegularExpression).IsMatch(text);
        }
    }
}
