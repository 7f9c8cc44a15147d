// Stand-in for MaterialDesignThemes' TimePicker, written from the program's use: a text box
// that edits the time of day of SelectedTime as hours, minutes and seconds.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    public class TimePicker : TextBox
    {
        public static readonly DependencyProperty SelectedTimeProperty = DependencyProperty.Register(
            nameof(SelectedTime), typeof(DateTime?), typeof(TimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((TimePicker)d).ShowTime()));

        public static readonly DependencyProperty Is24HoursProperty = DependencyProperty.Register(
            nameof(Is24Hours), typeof(bool), typeof(TimePicker), new PropertyMetadata(false, (d, e) => ((TimePicker)d).ShowTime()));

        public DateTime? SelectedTime
        {
            get => (DateTime?)GetValue(SelectedTimeProperty);
            set => SetValue(SelectedTimeProperty, value);
        }

        public bool Is24Hours
        {
            get => (bool)GetValue(Is24HoursProperty);
            set => SetValue(Is24HoursProperty, value);
        }

        string Format => Is24Hours ? "HH:mm:ss" : "hh:mm:ss tt";

        void ShowTime()
        {
            string text = SelectedTime?.ToString(Format, CultureInfo.InvariantCulture) ?? "";
            if (Text != text)
                Text = text;
        }

        // A text that reads as a time sets SelectedTime, on the date it had.
        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (DateTime.TryParseExact(Text, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time))
                SelectedTime = (SelectedTime ?? DateTime.Today).Date + time.TimeOfDay;
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            ShowTime();
        }
    }
}
