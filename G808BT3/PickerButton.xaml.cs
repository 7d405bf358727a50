/*
 * Cycles an index through a string array and shows the current item as the text of a button,
 * raising SelectedChanged with the new index when a click moves it. Items must be set first,
 * because it sets min, max and selected; until then the -1 bounds make clicks do nothing and any
 * assignment to Selected shows "Invalid". Clicks step the index and wrap at either end.
 * PickerButton2 does the same on a single Button whose own Clicked event advances it.
 */
using System;
using Microsoft.Maui.Controls;

namespace G808BT3;

public partial class PickerButton : ContentView
{
   /// <summary>
   /// Bounds of -1 mark an empty list; Items sets min to 0 and max to the last index.
   /// </summary>
   private string[] items = new string[0];
   private int min = -1;
   private int max = -1;
   private int selected = -1;
   private bool isClickable;

   public event EventHandler<int>? SelectedChanged;

   public PickerButton()
	{
		InitializeComponent();
      // The forward button both shows the current item and advances it.
      forward.Clicked += Forward_Clicked;
      back.Clicked += Back_Clicked;
      IsClickable = false;
	}

   public bool IsClickable
   {
      get => isClickable;
      set
      {
         // Only the back button is disabled here; forward stays enabled, and its handler checks
         // isClickable instead.
         isClickable = value;
         back.IsEnabled = value;
      }
   }

   private void Back_Clicked(object? sender, EventArgs e)
   {
      if (isClickable && min > -1)
      {
         int oldSelected = selected;
         // Steps down and wraps to max: with three items at index 0, selected becomes 2.
         selected = selected > min ? selected - 1 : max;
         forward.Text = items[selected];
         // The event fires only when the index actually moves, so a list with one item never
         // raises it.
         if (oldSelected != selected)
         {
            SelectedChanged?.Invoke(this, selected);
         }
      }
   }

   private void Forward_Clicked(object? sender, EventArgs e)
   {
      if (isClickable && max > -1)
      {
         int oldSelected = selected;
         // Steps up and wraps to min: at index 2 of three items, the next click gives 0.
         selected = selected < max ? selected + 1 : min;
         forward.Text = items[selected];
         if (oldSelected != selected)
         {
            SelectedChanged?.Invoke(this, selected);
         }
      }
   }

   public int Selected
   {
      get => selected;
      set
      {
         // Out-of-range values, or any value while no items are set, fall back to min and show
         // "Invalid"; this setter never raises SelectedChanged.
         if (max > -1 && value >= min && value <= max)
         {
            selected = value;
            forward.Text = items[selected];
         }
         else
         {
            selected = min;
            forward.Text = "Invalid";
         }
      }
   }

   public string[] Items
   {
      set
      {
         // A null or empty array resets both bounds to -1, which stops both click handlers from
         // acting.
         if (value != null && value.Length > 0)
         {
            items = value;
            forward.Text = items[0];

            min = 0;
            max = items.Length - 1;
            selected = 0;
         }
         else
         {
            items = new string[0];

            max = -1;
            min = -1;
            forward.Text = "";
         }
      }
   }

   public string Text
   {
      get => forward.Text;
      set { forward.Text = value; }
   }
}

public class PickerButton2 : Button
{
   private string[] items = new string[0];
   private int min = -1;
   private int max = -1;
   private int selected = -1;
   private bool isClickable;

   public event EventHandler<int>? SelectedChanged;

   public PickerButton2()
   {
      // Clicks on the button itself advance the selection; IsClickable only gates the handler and
      // does not disable the button.
      Clicked += Forward_Clicked; 
      IsClickable = false;
   }

   public bool IsClickable
   {
      get => isClickable;
      set
      {
         isClickable = value;
      }
   }

   private void Back_Clicked(object? sender, EventArgs e)
   {
      if (isClickable && min > -1)
      {
         int oldSelected = selected;
         selected = selected > min ? selected - 1 : max;
         this.Text = items[selected];
         if (oldSelected != selected)
         {
            SelectedChanged?.Invoke(this, selected);
         }
      }
   }

   private void Forward_Clicked(object? sender, EventArgs e)
   {
      if (isClickable && max > -1)
      {
         int oldSelected = selected;
         selected = selected < max ? selected + 1 : min;
         this.Text = items[selected];
         if (oldSelected != selected)
         {
            SelectedChanged?.Invoke(this, selected);
         }
      }
   }

   public int Selected
   {
      get => selected;
      set
      {
         if (max > -1 && value >= min && value <= max)
         {
            selected = value;
            this.Text = items[selected];
         }
         else
         {
            selected = min;
            this.Text = "Invalid";
         }
      }
   }

   public string[] Items
   {
      set
      {
         if (value != null && value.Length > 0)
         {
            items = value;
            this.Text = items[0];

            min = 0;
            max = items.Length - 1;
            selected = 0;
         }
         else
         {
            items = new string[0];

            max = -1;
            min = -1;
            this.Text = "";
         }
      }
   }
}
