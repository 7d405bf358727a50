// Stand-in for CommunityToolkit.Maui (not served by the registry): the builder hook, popups shown
// as modal pages, and UniformItemsLayout, with only the members the app calls.
using CommunityToolkit.Maui.Layouts;
using Microsoft.Maui.Layouts;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Layouts")]

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Loads the toolkit, so XAML finds its types behind the toolkit's xmlns.
        /// </summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder)
        {
            _ = typeof(UniformItemsLayout);
            return builder;
        }
    }

    public class PopupOptions
    {
        public bool CanBeDismissedByTappingOutsideOfPopup { get; set; } = true;
        /// <summary>The popup's outline; none when null.</summary>
        public IShape? Shape { get; set; }
    }
}

namespace CommunityToolkit.Maui.Extensions
{
    public static class PopupExtensions
    {
        private class PopupPage : ContentPage
        {
            public readonly TaskCompletionSource Closed = new();
        }

        /// <summary>
        /// Shows the view over the page as a modal page; the task ends when the popup is closed.
        /// </summary>
        public static async Task ShowPopupAsync(this Page page, View view, PopupOptions? options = null)
        {
            options ??= new PopupOptions();
            var popup = new PopupPage { BackgroundColor = Colors.Transparent };
            var outside = new Grid();
            if (options.CanBeDismissedByTappingOutsideOfPopup)
            {
                var tap = new TapGestureRecognizer();
                tap.Tapped += async (_, _) => await page.ClosePopupAsync<object?>(null);
                outside.GestureRecognizers.Add(tap);
            }
            outside.Add(options.Shape == null ? view : new Border { StrokeShape = options.Shape, Content = view });
            popup.Content = outside;
            await page.Navigation.PushModalAsync(popup, false);
            await popup.Closed.Task;
        }

        /// <summary>
        /// Closes the popup on top of the page.
        /// </summary>
        public static async Task ClosePopupAsync<T>(this Page page, T result)
        {
            PopupPage popup = page.Navigation.ModalStack.LastOrDefault() as PopupPage
                ?? throw new InvalidOperationException("No popup is open");
            await page.Navigation.PopModalAsync(false);
            popup.Closed.TrySetResult();
        }
    }
}

namespace CommunityToolkit.Maui.Layouts
{
    /// <summary>
    /// Lays its children out in equal cells, each the size of the largest child, as many to a row
    /// as fit and in no more than MaxRows rows; children past the last cell are not shown.
    /// </summary>
    public class UniformItemsLayout : Layout
    {
        public static readonly BindableProperty MaxRowsProperty =
            BindableProperty.Create(nameof(MaxRows), typeof(int), typeof(UniformItemsLayout), int.MaxValue);

        public int MaxRows
        {
            get => (int)GetValue(MaxRowsProperty);
            set => SetValue(MaxRowsProperty, value);
        }

        protected override ILayoutManager CreateLayoutManager() => new UniformManager(this);

        private class UniformManager(UniformItemsLayout layout) : LayoutManager(layout)
        {
            private Size cell;
            private int columns = 1, rows;

            public override Size Measure(double widthConstraint, double heightConstraint)
            {
                var shown = layout.Where(v => v.Visibility != Visibility.Collapsed).ToList();
                cell = shown.Select(v => v.Measure(double.PositiveInfinity, double.PositiveInfinity))
                    .Aggregate(Size.Zero, (a, s) => new Size(Math.Max(a.Width, s.Width), Math.Max(a.Height, s.Height)));
                columns = cell.Width > 0 && !double.IsInfinity(widthConstraint)
                    ? Math.Clamp((int)(widthConstraint / cell.Width), 1, Math.Max(1, shown.Count))
                    : Math.Max(1, shown.Count);
                rows = Math.Min(layout.MaxRows, (shown.Count + columns - 1) / columns);
                return new Size(columns * cell.Width, rows * cell.Height);
            }

            public override Size ArrangeChildren(Rect bounds)
            {
                int i = 0;
                foreach (IView v in layout.Where(v => v.Visibility != Visibility.Collapsed))
                {
                    v.Arrange(i < columns * rows
                        ? new Rect(bounds.X + i % columns * cell.Width, bounds.Y + i / columns * cell.Height, cell.Width, cell.Height)
                        : Rect.Zero);
                    i++;
                }
                return bounds.Size;
            }
        }
    }
}
