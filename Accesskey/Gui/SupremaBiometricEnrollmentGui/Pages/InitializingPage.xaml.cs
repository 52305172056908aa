using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using WpfAnimatedGif;

namespace Accesskey.Gui.SupremaBiometricEnrollmentGui.Pages
{
	/// <summary>
	///     Page that initializes the enrollment session.
	/// </summary>
	public partial class InitializingPage
	{
		#region Fields

		/// <summary>
		///     The enrollment session is initialized.
		/// </summary>
		private bool _initialized;

		/// <summary>
		///     The amount of times that the enrollment has been failed to initialize.
		/// </summary>
		private int _initializingAttemptCounter;

		#endregion

		#region Constructors and Destructors

		/// <summary>
		///     The initializing page constructor.
		/// </summary>
		public InitializingPage()
		{
			// Both button panels share grid row 6, so only one may be visible at a time; Cancel is
			// the one shown first.
			InitializeComponent();

			// Sets the visibility of the button panel to hidden. 
			ButtonsPanel2.Visibility = Visibility.Hidden;
		}

		/// <summary>
		///     The initializing page destructor.
		/// </summary>
		~InitializingPage()
		{
		}

		#endregion

		#region Page Events

		/// <summary>
		///     The event is raised when page is being loaded.
		/// </summary>
		/// <param name="sender">Object sent the event.</param>
		/// <param name="e">Event data.</param>
		private void PageLoaded(object sender, RoutedEventArgs e)
		{
			// Each load starts the retry count from zero, so returning to this page allows the
			// full set of retries again.
			_initializingAttemptCounter = 0;
			InitializeEnrollmentSession();
		}

		/// <summary>
		///     The method initialize the enrollment session.
		/// </summary>
		private async void InitializeEnrollmentSession()
		{
			// ConfigureAwait(true) resumes on the UI thread, which the navigation and the panel
			// changes below require; resuming elsewhere would throw on cross-thread access.
			await StartEnrollmentSessionTask().ConfigureAwait(true);

			if (_initialized)
			{
				// Navigates to the scanning page.
				SupremaBiometricEnrollmentWindow.GoToPage("/Gui/SupremaBiometricEnrollmentGui/Pages/ScanningPage.xaml");
			}
			else
			{
				ShowInitializationFailed();
			}
		}

		/// <summary>
		///     The method shows the fail to initialize message on the screen.
		/// </summary>
		private void ShowInitializationFailed()
		{
			// Clears the existing icons (On this page only one have to be presented at same time).
			GraphicsPanel.Children.Clear();

			var failIcon = new Image();
			var bitmapImg = new BitmapImage();

			// Sets icon properties.
			failIcon.Margin = new Thickness(30, 0, 30, 0);
			failIcon.HorizontalAlignment = HorizontalAlignment.Left;
			failIcon.VerticalAlignment = VerticalAlignment.Center;
			failIcon.Height = 170;
			failIcon.Width = 170;

			// Sets the icon.
			bitmapImg.BeginInit();
			bitmapImg.UriSource = new Uri("pack://application:,,,/Resources/ErrorIcon.png");
			bitmapImg.EndInit();
			failIcon.Source = bitmapImg;

			// Add the new icon on the page.
			GraphicsPanel.Children.Add(failIcon);

			// If tried to start the session many times, informs to check the internet connection.
			if (_initializingAttemptCounter >= 3)
			{
				// Sets information text to the page.
				Message.Text =
					"Can't initialize the enrollment session. Check your internet connection and try again!";

				// Shows cancel button.
				ButtonsPanel1.Visibility = Visibility.Visible;

				// Hides try again button.
				ButtonsPanel2.Visibility = Visibility.Hidden;
			}
			else
			{
				// Sets information text to the page.
				Message.Text = "Failed to start the enrollment session!";

				// Shows try again button.
				ButtonsPanel2.Visibility = Visibility.Visible;

				// Hides cancel button.
				ButtonsPanel1.Visibility = Visibility.Hidden;
			}
		}

		#endregion

		#region Tasks

		/// <summary>
		///     The task of starting the enrollment session.
		/// </summary>
		private async Task StartEnrollmentSessionTask()
		{
			// The blocking session call runs on a pool thread so the UI thread stays free and the
			// loading GIF keeps animating. ConfigureAwait(false) is fine here because nothing
			// after this await touches the UI. _initialized is written on that thread and read by
			// the caller only after the await completes.
			await Task.Run(
				() =>
				{
					// Tries to initialize the enrollment session
					_initialized = SupremaBiometricEnrollmentWindow.EnrollmentInstance.InitializeEnrollmentSession();
				}).ConfigureAwait(false);
		}

		#endregion

		#region Button Clicks

		/// <summary>
		///     Cancel button click event.
		/// </summary>
		/// <param name="sender">Object sent the event.</param>
		/// <param name="e">Event data.</param>
		private void CancelButtonClick(object sender, RoutedEventArgs e)
		{
			// Cancel ends the whole application, not just this page.
			Application.Current.Shutdown();
		}


		/// <summary>
		///     Try again button click event.
		/// </summary>
		/// <param name="sender">Object sent the event.</param>
		/// <param name="e">Event data.</param>
		private void TryAgainButtonClick(object sender, RoutedEventArgs e)
		{
			// Increases the attempt counter.
			_initializingAttemptCounter++;

			// Clears the existing icons (On this page only one have to be presented at same time).
			GraphicsPanel.Children.Clear();

			var qrImage = new Image();
			var bitmapImg = new BitmapImage();

			// Sets icon properties.
			qrImage.Margin = new Thickness(30, 0, 30, 0);
			qrImage.HorizontalAlignment = HorizontalAlignment.Left;
			qrImage.VerticalAlignment = VerticalAlignment.Center;
			qrImage.Width = 100;
			qrImage.Height = 100;

			// Sets the icon.
			bitmapImg.BeginInit();
			bitmapImg.UriSource = new Uri("pack://application:,,,/Resources/LoadingGif.gif");
			bitmapImg.EndInit();
			qrImage.Source = bitmapImg;

			// Start the animating.
			ImageBehavior.SetAnimatedSource(qrImage, bitmapImg);

			// Add the new icon on the page.
			GraphicsPanel.Children.Add(qrImage);

			// Sets information text to the page.
			Message.Text = "Initializing the enrollment session...";

			// Initialize the session. 
			InitializeEnrollmentSession();
		}

		#endregion
	}
}
