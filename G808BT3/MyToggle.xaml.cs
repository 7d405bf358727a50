using System;
using System.ComponentModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace G808BT3;

public partial class MyToggle : ContentView
{
   protected bool isToggled;

   public MyToggle()
   {
      InitializeComponent();
   }

   private void MyToggle_PropertyChanged(object sender, PropertyChangedEventArgs e)
   {
      // The knob is hidden while the control is disabled.
      if (e.PropertyName?.Equals(nameof(IsEnabled)) ?? false)
         toggleKnob.IsVisible = IsEnabled;
   }

   public event EventHandler<bool>? Toggled;

   protected void onToggled(bool state)
   {
      Toggled?.Invoke(this, state);
   }

   //Slide when he boolean value of IsToggled changes

   public bool IsToggled
   {
      get { return isToggled; }
      set
      {
         // Every assignment moves the knob and raises Toggled, even when the value is the same as
         // before.
         isToggled = value;
         if (isToggled)
         {
            // 17 is the knob's offset when on; the animation is not awaited, so the event fires
            // before it finishes.
            toggleKnob.TranslateToAsync(17, 0, 50);
            onToggled(true);
         }
         else
         {
            toggleKnob.TranslateToAsync(0, 0, 50);
            onToggled(false);
         }
      }
   }

   //Eventtrigger for toggle to change the boolean value of IsToggled to the reversed one
   private void ToggleSwitchTapped(object sender, EventArgs e)
   {
      // Reads the field and writes the property, so a tap always goes through the animation and
      // the event.
      IsToggled = !isToggled;
   }
}

public class BooleanToVisibilityConverter : IValueConverter
{
   public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
   {
      if (value is bool boolValue)
      {
         return boolValue;
      }
      // Anything that is not a bool counts as visible.
      return true; // Default to visible if the value is not a boolean
   }

   public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
   {
      return value is bool b && b;
   }
}
