/*
 * Draws a dark, mostly opaque layer with centred, wrapping text over a session area while it
 * connects. Hide and Fail post their changes to the control's dispatcher, so the calls return at
 * once and the change happens on the UI thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SmartManager.Sessions;

/// <summary>세션 영역 위에 겹쳐 접속 중 메시지를 보이는 오버레이. 작업 스레드에서 불러도 된다.</summary>
public class LoadingOverlay : UserControl
{
    private readonly TextBlock _text;

    public LoadingOverlay(string message)
    {
        Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x1E, 0x1E, 0x1E));
        Content = _text = new TextBlock
        {
            Text = message, Foreground = Brushes.White, FontSize = 16, TextWrapping = TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
    }

    public void Hide() => Dispatcher.BeginInvoke(() => Visibility = Visibility.Collapsed);

    /// <summary>
    /// Turns the text orange-red and shows the overlay again, even after Hide.
    /// </summary>
    public void Fail(string message) => Dispatcher.BeginInvoke(() =>
    {
        _text.Text = message;
        _text.Foreground = Brushes.OrangeRed;
        Visibility = Visibility.Visible;
    });
}
