using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using WpfAnimatedGif;

namespace Accesskey.Gui.SupremaBiometricEnrollmentGui.Pages
{
	/// <summary>
	///     Page that sends the enrolled templates to the server and ends the enrollment session.
	/// </summary>
	public partial class FinalizingPage
	{
		private bool _finalized;
		private int _finalizingAttemptCounter;

		public FinalizingPage()
		{
			InitializeComponent();
			// Only one of the two button panels (they share a grid row) is shown at a time.
			ButtonsPanel2.Visibility = Visibility.Hidden;
		}

		private void PageLoaded(object sender, RoutedEventArgs e)
		{
			_finalizingAttemptCounter = 0;
			FinalizeEnrollment();
		}

		private async void FinalizeEnrollment()
		{
			// The server call runs off the UI thread; the navigation after it needs the UI thread again.
			await Task.Run(() =>
			{
				_finalized = SupremaBiometricEnrollmentWindow.EnrollmentInstance.FinalizeEnrollment(SupremaBiometricEnrollmentWindow.SupremaFinalEnrollmentData);
			}).ConfigureAwait(true);

			if (_finalized)
				SupremaBiometricEnrollmentWindow.GoToPage("/Gui/SupremaBiometricEnrollmentGui/Pages/SuccessPage.xaml");
			else
				ShowFinalizationFailed();
		}

		private void ShowGraphic(string resource, int size)
		{
			GraphicsPanel.Children.Clear();
			var image = new Image
			{
				Margin = new Thickness(30, 0, 30, 0),
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Center,
				Width = size,
				Height = size
			};
			var bitmapImg = new BitmapImage();
			bitmapImg.BeginInit();
			bitmapImg.UriSource = new Uri("pack://application:,,,/Resources/" + resource);
			bitmapImg.EndInit();
			image.Source = bitmapImg;
			ImageBehavior.SetAnimatedSource(image, bitmapImg);
			GraphicsPanel.Children.Add(image);
		}

		private void ShowFinalizationFailed()
		{
			ShowGraphic("ErrorIcon.png", 170);
			// After several attempts only cancel is offered.
			if (_finalizingAttemptCounter >= 3)
			{
				Message.Text = "Can't finalize the enrollment. Check your internet connection and try again later!";
				ButtonsPanel1.Visibility = Visibility.Visible;
				ButtonsPanel2.Visibility = Visibility.Hidden;
			}
			else
			{
				Message.Text = "Failed to finalize the enrollment!";
				ButtonsPanel2.Visibility = Visibility.Visible;
				ButtonsPanel1.Visibility = Visibility.Hidden;
			}
		}

		private async void CancelButtonClick(object sender, RoutedEventArgs e)
		{
			// The server's session is cancelled before the whole application ends.
			await Task.Run(() => SupremaBiometricEnrollmentWindow.EnrollmentInstance.AbortEnrollment()).ConfigureAwait(true);
			Application.Current.Shutdown();
		}

		private void TryAgainButtonClick(object sender, RoutedEventArgs e)
		{
			_finalizingAttemptCounter++;
			ShowGraphic("LoadingGif.gif", 100);
			Message.Text = "Finalizing the enrollment...";
			FinalizeEnrollment();
		}
	}
}
