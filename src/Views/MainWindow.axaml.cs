/*
 * Main window that opens centered on the primary screen's working area and can be moved by
 * dragging anywhere on it. A press starts a drag, each pointer move shifts the window, and a
 * release ends the drag.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;

namespace syrifen.Views
{
    public partial class MainWindow : Window
    {
        private bool isDragging;
        /// <summary>
        /// The pointer position captured at press, in window coordinates.
        /// </summary>
        private Avalonia.Point startPosition;

        public MainWindow()
        {
            InitializeComponent();
            // Runs after loading, so any Width and Height set in the markup are used when
            // centering.
            Position = GetCenteredPosition();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
            AttachPointerEvents();
        }

        private void AttachPointerEvents()
        {
            PointerPressed += OnPointerPressed;
            PointerReleased += OnPointerReleased;
            PointerMoved += OnPointerMoved;
        }

        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            isDragging = true;
            startPosition = e.GetPosition(this);
        }

        private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            isDragging = false;
        }

        private void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            if (!isDragging)
            {
                return;
            }

            var currentPosition = e.GetPosition(this);
            // The offset is the pointer's distance from the press point within the window. For
            // example, pressing at (10,10) and moving to (15,12) shifts the window by (5,2), which
            // brings the pressed point back under the pointer. Fractions are truncated.
            var delta = currentPosition - startPosition;
            Position = new Avalonia.PixelPoint(
                Position.X + (int)delta.X,
                Position.Y + (int)delta.Y);
        }

        private Avalonia.PixelPoint GetCenteredPosition()
        {
            var currentScreen = Screens.Primary;
            var screenWidth = currentScreen?.WorkingArea.Width;
            var screenHeight = currentScreen?.WorkingArea.Height;
            // For example, a working area 1920 wide and a window 800 wide give 560.
            var centerX = screenWidth.HasValue ? (double?)((screenWidth.Value - Width) / 2) : null;
            var centerY = screenHeight.HasValue ? (double?)((screenHeight.Value - Height) / 2) : null;

            if (centerX.HasValue && centerY.HasValue)
            {
                return new Avalonia.PixelPoint((int)centerX.Value, (int)centerY.Value);
            }

            // Without a primary screen, the window is placed at the top-left corner.
            return new Avalonia.PixelPoint(0, 0);
        }
    }
}
