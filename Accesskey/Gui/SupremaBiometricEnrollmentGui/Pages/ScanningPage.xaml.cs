/*
 * Drives fingerprint capture for up to three fingers on a WPF page, with one icon per finger and a
 * fading status line. PageLoaded fetches the scanner API and starts Enroll. Enroll runs the
 * blocking capture loop on a worker thread, then checks the chosen template against the fingers
 * already accepted and shows a result with a matching set of buttons. Button handlers move to the
 * next icon, retry the current one, finalize or abort. State lives in fields shared between the UI
 * thread and worker threads: the current finger index, the last captured template, the
 * accepted-template list and the failure and scanning flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using Accesskey.Utilities;
using Suprema;

namespace Accesskey.Gui.SupremaBiometricEnrollmentGui.Pages
{
    public partial class ScanningPage : Page
    {
        /// <summary>
        /// Selects which of the four button panels UpdateButtonsPanel makes visible. Finalizing1 is
        /// used while more fingers may be added, Finalizing2 once the last slot is filled, and
        /// DuplicatedFinger for both duplicates and general failures.
        /// </summary>
        public enum ButtonsPanelType
        {
            Scanning = 0,
            Finalizing1 = 1,
            Finalizing2 = 2,
            DuplicatedFinger = 3
        }

        /// <summary>
        /// FillFingerIcon reaches values 3 to 6 by arithmetic (attempt index plus 3), so these
        /// values must stay consecutive and start right after EnrolledFinger.
        /// </summary>
        private enum FingerprintIconType
        {
            EmptyFinger = 0,
            DuplicatedFinger = 1,
            EnrolledFinger = 2,
            FilledFingger_1 = 3,
            FilledFingger_2 = 4,
            FilledFingger_3 = 5,
            FilledFingger_4 = 6
        }

        /// <summary>
        /// Custom has no entry in MessagesCollection; for it, ShowMessage shows the caller's text
        /// instead of looking one up.
        /// </summary>
        public enum MessageType
        {
            Custom = 0,
            PutFingerMessage = 1,
            DupplicatedFingerError = 2,
            EnrolledSucceessfullyMessage1 = 3,
            EnrolledSucceessfullyMessage2 = 4,
            RemoveFingerMessage = 5,
            PutFingerAgainMessage = 6,
            SomethingWentWrong = 7
        }

        // Private constants
        private const int _maxNumberOfFingers = 3;
        /// <summary>
        /// Number of captures per finger in advanced mode. Attempt indexes 0 to 3 map to the four
        /// filled icons; a fifth attempt would ask FillFingerIcon for icon value 7, which has no
        /// path, and the lookup would throw KeyNotFoundException.
        /// </summary>
        private const int _maxNumberOfAdvancedEnrollmentAttempts = 4;

        // Private variables
        private Dictionary<FingerprintIconType, string> ImageSourcePathCollection;
        /// <summary>
        /// Holds text for every message type except Custom. The constructor fills it before
        /// InitializeComponent.
        /// </summary>
        private Dictionary<MessageType, string> MessagesCollection;
        /// <summary>
        /// Zero-based slot of the finger being enrolled, and also the index of its icon in
        /// GraphicsPanel. It only grows, through MoveToNextFinger.
        /// </summary>
        private int _currentFingerIndex;
        private SupremaApi _supremaApi;
        /// <summary>
        /// Cleared at the start of each advanced enrollment and filled with one template per
        /// attempt. Only the best of these is kept.
        /// </summary>
        private List<SupremaFingerprintTemplate> _advancedEnrollmentFingerprintTemplateCollection;
        /// <summary>
        /// Templates accepted as distinct fingers, in acceptance order. Duplicate checks compare
        /// against these, and FinalizeEnrollment serializes them.
        /// </summary>
        private List<SupremaFingerprintTemplate> _finalEnrollmentFingerprintTemplateCollection;
        /// <summary>
        /// Output slot of GetSingleFingerprintTemplateTask. It is set to the capture that passed
        /// the status and quality checks, and Enroll reads it after the await.
        /// </summary>
        private SupremaFingerprintTemplate _currentSupremaFingerprintTemplate;
        /// <summary>
        /// Result of AbortEnrollment. It is written on a worker thread and read by
        /// CancelButtonClick after it awaits EnrollmentAbortingTask.
        /// </summary>
        private bool _abortingResult;
        /// <summary>
        /// Set when the scanner call threw. Enroll checks it after each await and stops with the
        /// general error view.
        /// </summary>
        private bool _gettingFingerprintTemplateFailed;
        private bool _isScanning;

        /// <summary>
        /// The two lookup tables are built first because InitializeGraphicsPanel loads icons
        /// through GetFingerprintIconPath. InitializeComponent must run before GraphicsPanel is
        /// touched. The panel then gets three empty icons, and the first one is enlarged.
        /// </summary>
        public ScanningPage()
        {
            InitializeImageSourcePathCollection();
            InitializeMessagesCollection();

            InitializeComponent();

            GraphicsPanel.Children.Capacity = _maxNumberOfFingers;
            _currentFingerIndex = 0;
            InitializeGraphicsPanel();
        }

        ~ScanningPage()
        {
        }

        // Private methods

        private async void ShowMessage(MessageType message, string customMessage = null)
        {
            // Crossfades the status text. The 0.2 s fade-out starts, the text is swapped after 100
            // ms while the text is still partly faded, and a 0.3 s fade-in starts from 0. Both
            // steps go through the dispatcher, so this can be called from the capture worker
            // thread. Because it is async void, callers never wait for the animation.
            string messageText;
            // For any type other than Custom, the type must have an entry in MessagesCollection or
            // the lookup throws.
            if (message == MessageType.Custom)
                messageText = customMessage;
            else
                messageText = MessagesCollection[message];

            Application.Current.Dispatcher.Invoke(() =>
            {
                DoubleAnimation animationTimeline = new DoubleAnimation()
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromSeconds(0.2)
                };
                Message.BeginAnimation(OpacityProperty, animationTimeline);
            });

            await Task.Delay(100);

            Application.Current.Dispatcher.Invoke(() =>
            {
                Message.Text = messageText;

                DoubleAnimation animationTimeline = new DoubleAnimation()
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromSeconds(0.3)
                };
                Message.BeginAnimation(OpacityProperty, animationTimeline);
            });
        }

        /// <summary>
        /// Marks the current slot as enrolled. At the last slot (index 2 with three fingers) the
        /// user is told to finalize and gets Finalizing2; below that, Finalizing1 allows another
        /// finger.
        /// </summary>
        private void ShowSingleFingerEnrollmentDone()
        {
            SetFingerprintIcon(_currentFingerIndex, FingerprintIconType.EnrolledFinger, true);
            if (_currentFingerIndex >= _maxNumberOfFingers-1)
            {
                ShowMessage(MessageType.EnrolledSucceessfullyMessage2);
                UpdateButtonsPanel(ButtonsPanelType.Finalizing2);
                return;
            }
            
            ShowMessage(MessageType.EnrolledSucceessfullyMessage1);
            UpdateButtonsPanel(ButtonsPanelType.Finalizing1);
            return;
        }

        private void ShowDuplicatedFingerError()
        {
            SetFingerprintIcon(_currentFingerIndex, FingerprintIconType.DuplicatedFinger, true);
            UpdateButtonsPanel(ButtonsPanelType.DuplicatedFinger);
            ShowMessage(MessageType.DupplicatedFingerError);
        }

        /// <summary>
        /// Reuses the duplicate icon and the duplicate button panel; it differs from
        /// ShowDuplicatedFingerError only in the message.
        /// </summary>
        private void ShowSomethingWentWrongError()
        {
            SetFingerprintIcon(_currentFingerIndex, FingerprintIconType.DuplicatedFinger, true);
            UpdateButtonsPanel(ButtonsPanelType.DuplicatedFinger);
            ShowMessage(MessageType.SomethingWentWrong);
        }

        private void FillFingerIcon(int attemptNumber)
        {
            // Attempt 0 becomes value 3 (FilledFingger_1) and attempt 3 becomes value 6
            // (FilledFingger_4), so the icon fills as captures build up. The change is not
            // animated and touches GraphicsPanel directly, so it must run on the UI thread.
            SetFingerprintIcon(_currentFingerIndex, (FingerprintIconType)(attemptNumber + 3));
        }

        /// <summary>
        /// Replaces the icon image at index, optionally using the same fade-out, swap-after-100-ms,
        /// fade-in sequence as ShowMessage. The animated branch goes through the dispatcher; the
        /// plain branch does not, so it needs the UI thread. An index outside the panel's children
        /// throws.
        /// </summary>
        private async void SetFingerprintIcon(int index, FingerprintIconType iconType, bool animate = false)
        {
            if (animate)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Image selectedFinger = GraphicsPanel.Children[index] as Image;
                    DoubleAnimation animationTimeline = new DoubleAnimation()
                    {
                        From = 1,
                        To = 0,
                        Duration = TimeSpan.FromSeconds(0.2)
                    };
                    selectedFinger.BeginAnimation(OpacityProperty, animationTimeline);
                });

                await Task.Delay(100);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    Image selectedFinger = GraphicsPanel.Children[index] as Image;

                    BitmapImage bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(GetFingerprintIconPath(iconType), UriKind.RelativeOrAbsolute);
                    bitmap.EndInit();

                    selectedFinger.Source = bitmap;

                    DoubleAnimation animationTimeline = new DoubleAnimation()
                    {
                        From = 0,
                        To = 1,
                        Duration = TimeSpan.FromSeconds(0.3)
                    };
                    selectedFinger.BeginAnimation(OpacityProperty, animationTimeline);
                });
            }
            else
            {
                Image selectedFinger = GraphicsPanel.Children[index] as Image;

                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(GetFingerprintIconPath(iconType), UriKind.RelativeOrAbsolute);
                bitmap.EndInit();

                selectedFinger.Source = bitmap;
            }
        }

        /// <summary>
        /// Enlarges the icon at index to double size over 0.3 s around its centre. For index 0, all
        /// later icons share one TranslateTransform, so they slide 50 units right together. For a
        /// later index, the previous icon gets a group that scales it from 2 back to 1 and moves it
        /// left, replacing any transform it had. Example: moving to finger 1 grows icon 1 and
        /// shrinks icon 0.
        /// </summary>
        private void MaximizeFingerprintIcon(int index)
        {
            List<Image> imagesCollection = new List<Image>();
            // The foreach casts each child to Image, so GraphicsPanel must hold only images.
            foreach (Image fingerPrintIcon in GraphicsPanel.Children)
                imagesCollection.Add(fingerPrintIcon);

            ScaleTransform scaleTransform = new ScaleTransform();
            DoubleAnimation animationTimeline = new DoubleAnimation();
            animationTimeline.To = 2;
            animationTimeline.Duration = TimeSpan.FromSeconds(0.3);
            animationTimeline.AutoReverse = false;
            imagesCollection[index].RenderTransform = scaleTransform;
            imagesCollection[index].RenderTransformOrigin = new Point(0.5, 0.5);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, animationTimeline);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, animationTimeline);

            if (index == 0)
            {
                TranslateTransform translateTransform = new TranslateTransform();
                DoubleAnimation translateAnimationTimeline = new DoubleAnimation();
                translateAnimationTimeline.To = 50;
                translateAnimationTimeline.Duration = TimeSpan.FromSeconds(0.5);
                translateAnimationTimeline.AutoReverse = false;
                for (int i = index + 1; i <= imagesCollection.Count - 1; i++)
                {
                    imagesCollection[i].RenderTransform = translateTransform;
                    imagesCollection[i].RenderTransformOrigin = new Point(0.5, 0.5);
                }

                translateTransform.BeginAnimation(TranslateTransform.XProperty, translateAnimationTimeline);
            }

            if (index > 0)
            {
                TransformGroup transformGroup = new TransformGroup();

                ScaleTransform scaleTransformBack = new ScaleTransform();
                TranslateTransform translateTransformBack = new TranslateTransform();
                DoubleAnimation scaleAnimationTimelineBack = new DoubleAnimation();
                DoubleAnimation translateAnimationTimelineBack = new DoubleAnimation();

                transformGroup.Children.Add(scaleTransformBack);
                transformGroup.Children.Add(translateTransformBack);

                scaleAnimationTimelineBack.From = 2;
                scaleAnimationTimelineBack.To = 1;
                translateAnimationTimelineBack.To = -25;
                translateAnimationTimelineBack.To = -50;
                scaleAnimationTimelineBack.Duration = TimeSpan.FromSeconds(0.3);
                scaleAnimationTimelineBack.AutoReverse = false;
                translateAnimationTimelineBack.Duration = TimeSpan.FromSeconds(0.3);
                translateAnimationTimelineBack.AutoReverse = false;

                imagesCollection[index - 1].RenderTransform = transformGroup;
                imagesCollection[index - 1].RenderTransformOrigin = new Point(0.5, 0.5);
                scaleTransformBack.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimationTimelineBack);
                scaleTransformBack.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimationTimelineBack);
                translateTransformBack.BeginAnimation(TranslateTransform.XProperty, translateAnimationTimelineBack);
            }
        }

        /// <summary>
        /// There is no bounds check here. The index must stay below _maxNumberOfFingers, or
        /// MaximizeFingerprintIcon and later SetFingerprintIcon calls fail on the missing child.
        /// </summary>
        private void MoveToNextFinger()
        {
            _currentFingerIndex++;
            MaximizeFingerprintIcon(_currentFingerIndex);
        }

        /// <summary>
        /// Makes exactly one of the four panels visible. Any value not matched above, including
        /// DuplicatedFinger, falls through to the duplicate panel.
        /// </summary>
        private void UpdateButtonsPanel(ButtonsPanelType type)
        {
            if (type == ButtonsPanelType.Scanning)
            {
                ButtonsPanel_Finalizing1.Visibility = Visibility.Collapsed;
                ButtonsPanel_Finalizing2.Visibility = Visibility.Collapsed;
                ButtonsPanel_Scanning.Visibility = Visibility.Visible;
                ButtonsPanel_DuplicatedFinger.Visibility = Visibility.Collapsed;
                return;
            }

            if (type == ButtonsPanelType.Finalizing1)
            {
                ButtonsPanel_Finalizing1.Visibility = Visibility.Visible;
                ButtonsPanel_Finalizing2.Visibility = Visibility.Collapsed;
                ButtonsPanel_Scanning.Visibility = Visibility.Collapsed;
                ButtonsPanel_DuplicatedFinger.Visibility = Visibility.Collapsed;
                return;
            }

            if (type == ButtonsPanelType.Finalizing2)
            {
                ButtonsPanel_Finalizing1.Visibility = Visibility.Collapsed;
                ButtonsPanel_Finalizing2.Visibility = Visibility.Visible;
                ButtonsPanel_Scanning.Visibility = Visibility.Collapsed;
                ButtonsPanel_DuplicatedFinger.Visibility = Visibility.Collapsed;
                return;
            }

            ButtonsPanel_Finalizing1.Visibility = Visibility.Collapsed;
            ButtonsPanel_Finalizing2.Visibility = Visibility.Collapsed;
            ButtonsPanel_Scanning.Visibility = Visibility.Collapsed;
            ButtonsPanel_DuplicatedFinger.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Adds one 100-wide, left-aligned empty-finger icon per finger slot, then enlarges slot 0
        /// as the starting focus.
        /// </summary>
        private void InitializeGraphicsPanel()
        {
            for (int i = 0; i < _maxNumberOfFingers; i++)
            {
                Image image = new Image();
                BitmapImage bitmap = new BitmapImage();

                image.Margin = new Thickness(30, 0, 30, 0);
                image.HorizontalAlignment = HorizontalAlignment.Left;
                image.VerticalAlignment = VerticalAlignment.Center;
                image.Width = 100;

                bitmap.BeginInit();
                bitmap.UriSource = new Uri(GetFingerprintIconPath(FingerprintIconType.EmptyFinger), UriKind.RelativeOrAbsolute);
                bitmap.EndInit();
                image.Source = bitmap;

                GraphicsPanel.Children.Add(image);
            }

            // Maximize the first finger
            MaximizeFingerprintIcon(0);
        }

        private void InitializeMessagesCollection()
        {
            MessagesCollection = new Dictionary<MessageType, string>();
            MessagesCollection[MessageType.PutFingerMessage] = "Put your finger on scanner...";
            MessagesCollection[MessageType.DupplicatedFingerError] = "This finger is already enrolled!";
            MessagesCollection[MessageType.EnrolledSucceessfullyMessage1] = "Finger successfully enrolled. You want to add more fingers?";
            MessagesCollection[MessageType.EnrolledSucceessfullyMessage2] = "Finger successfully enrolled. Now finalize your enrollment.";
            MessagesCollection[MessageType.RemoveFingerMessage] = "Remove your finger...";
            MessagesCollection[MessageType.PutFingerAgainMessage] = "Put your finger on scanner again...";
            MessagesCollection[MessageType.SomethingWentWrong] = "Something went wrong!";
        }

        private void InitializeImageSourcePathCollection()
        {
            ImageSourcePathCollection = new Dictionary<FingerprintIconType, string>();
            ImageSourcePathCollection[FingerprintIconType.EnrolledFinger] = "EnrolledFingerprint.png";
            ImageSourcePathCollection[FingerprintIconType.DuplicatedFinger] = "DuplicatedFingerprint.png";
            ImageSourcePathCollection[FingerprintIconType.EmptyFinger] = "EmptyFingerprint.png";
            ImageSourcePathCollection[FingerprintIconType.FilledFingger_1] = "FilledFingerprint1.png";
            ImageSourcePathCollection[FingerprintIconType.FilledFingger_2] = "FilledFingerprint2.png";
            ImageSourcePathCollection[FingerprintIconType.FilledFingger_3] = "FilledFingerprint3.png";
            ImageSourcePathCollection[FingerprintIconType.FilledFingger_4] = "FilledFingerprint4.png";
        }

        /// <summary>
        /// Prefixes the mapped file name with the application's Resources folder in WPF pack URI
        /// form. An icon type without an entry throws KeyNotFoundException.
        /// </summary>
        private string GetFingerprintIconPath(FingerprintIconType iconType)
        {
            return "pack://application:,,,/Resources/" + ImageSourcePathCollection[iconType];
        }

        /// <summary>
        /// When the index is past slot 0, the user is first offered the chance to finalize;
        /// "finger" becomes "fingers" when the index is above 1 (for example, index 2). If the user
        /// declines, or is still on slot 0, the page aborts. The text is set directly without the
        /// fade, the abort runs off the UI thread, a failed abort is only logged, and the
        /// application shuts down in every case.
        /// </summary>
        private async void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            if (_currentFingerIndex > 0)
            {
                string sFlag = string.Empty;
                if (_currentFingerIndex > 1)
                    sFlag = "s";

                if (MessageBox.Show("Do you want to finalize the enrolled finger" + sFlag + "?!", "DaldaBex Accesskey", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    FinalizeEnrollment();
                    return;
                }
            }

            Message.Text = "Aborting the enrollment. Please wait...";

            await EnrollmentAbortingTask();
            if (!_abortingResult)
                Logger.Log.Error("Could not sent the enrollment stop signal to DaldaBex server!");

            Application.Current.Shutdown();
        }

        /// <summary>
        /// Resets the current slot's icon to empty and captures again into the same slot, without
        /// advancing the index.
        /// </summary>
        private void AddAnotherButtonClick(object sender, RoutedEventArgs e)
        {
            SetFingerprintIcon(_currentFingerIndex, FingerprintIconType.EmptyFinger, true);
            Enroll();
        }

        /// <summary>
        /// Advances to the next slot and enlarges its icon before capturing into it.
        /// </summary>
        private void AddFingerButtonClick(object sender, RoutedEventArgs e)
        {
            MoveToNextFinger();
            Enroll();
        }

        private void FinalizeButtonClick(object sender, RoutedEventArgs e)
        {
            FinalizeEnrollment();
        }

        /// <summary>
        /// Converts each accepted template, with its size, into a hex string in acceptance order,
        /// and hands the array to the enrollment window before navigating. The array has one entry
        /// per accepted finger, which can be fewer than three.
        /// </summary>
        private void FinalizeEnrollment()
        {
            SupremaBiometricEnrollmentWindow.SupremaFinalEnrollmentData = new string[_maxNumberOfFingers];
            string[] allTemplatesString = new string[_finalEnrollmentFingerprintTemplateCollection.Count];
            for (int i = 0; i < _finalEnrollmentFingerprintTemplateCollection.Count; i++)
            {
                allTemplatesString[i] = Service.Utilities.Utils.ByteArrayToHexStringWithSize(_finalEnrollmentFingerprintTemplateCollection[i].Data, _finalEnrollmentFingerprintTemplateCollection[i].Size);
            }
            SupremaBiometricEnrollmentWindow.SupremaFinalEnrollmentData = allTemplatesString;

            SupremaBiometricEnrollmentWindow.GoToPage("/Gui/SupremaBiometricEnrollmentGui/Pages/FinalizingPage.xaml");
        }

        /// <summary>
        /// Blocks a worker thread on the scanner until it returns a template with OK status and
        /// valid quality. A bad status aborts the scan and asks again with the status in the text;
        /// low quality just asks again. Neither retry path has a limit. An exception aborts the
        /// scan, logs, sets _gettingFingerprintTemplateFailed and ends the loop. ShowMessage can be
        /// called from here because it marshals to the dispatcher.
        /// </summary>
        private async Task GetSingleFingerprintTemplateTask()
        {
            await Task.Run(() =>
            {
                while (true)
                {
                    // Reset on each pass, so the flag reflects only this call.
                    _gettingFingerprintTemplateFailed = false;

                    // A new object per pass means each accepted capture is a distinct instance,
                    // which Enroll relies on when it collects several.
                    SupremaFingerprintTemplate fingerprintTemplate = new SupremaFingerprintTemplate();

                    ShowMessage(MessageType.PutFingerMessage);

                    try
                    {
                        // _isScanning tells EnrollmentAbortingTask whether a capture must be
                        // stopped.
                        _isScanning = true;
                        // Passes the enrollment instance's timeout to the blocking capture. The
                        // returned status then decides between accepting, retrying with a message,
                        // or aborting and retrying.
                        fingerprintTemplate = _supremaApi.GetFingerprintTemplate(SupremaBiometricEnrollmentWindow.EnrollmentInstance.EnrollmentTimeout);
                        _isScanning = false;
                        if (fingerprintTemplate.StatusCode == SupremaScannerStatusCode.OK)
                        {
                            if (fingerprintTemplate.IsQualityValid)
                            {
                                _currentSupremaFingerprintTemplate = fingerprintTemplate;
                                break;
                            }
                            else
                            {
                                ShowMessage(MessageType.Custom, "Low image quality. Please put your finger on scanner again...");
                            }
                        }
                        else
                        {
                            _supremaApi.AbortScanning();
                            ShowMessage(MessageType.Custom, string.Format("Error: {0}. Please put your finger on scanner again...", fingerprintTemplate.StatusCode));
                        }
                    }
                    catch (Exception ex)
                    {
                        _supremaApi.AbortScanning();
                        Logger.Log.Error(string.Format("Getting Suprema fingerprint template failed. Error: {0}", ex));
                        _gettingFingerprintTemplateFailed = true;
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// Runs off the UI thread. It asks the enrollment instance to abort and records whether
        /// that succeeded, then stops the scanner only while a capture is blocking, logging any
        /// non-OK status.
        /// </summary>
        private async Task EnrollmentAbortingTask()
        {
            await Task.Run(() =>
            {
                _abortingResult = SupremaBiometricEnrollmentWindow.EnrollmentInstance.AbortEnrollment();
                if (_isScanning)
                {
                    SupremaScannerStatusCode supremaScanneAbortStatus = _supremaApi.AbortScanning();
                    if (supremaScanneAbortStatus != SupremaScannerStatusCode.OK)
                        Logger.Log.Error(string.Format("Could not abort scanner capturing. Error: {0}", supremaScanneAbortStatus));
                }
            });
        }

        /// <summary>
        /// Captures one finger into the current slot and ends by showing one of three outcomes. The
        /// chosen template is checked against the accepted fingers: null shows the general error,
        /// true shows the duplicate error, and false adds it to the accepted list and shows
        /// success. This method is async void and is started from the UI thread, so the code after
        /// each await resumes on that thread, which FillFingerIcon needs.
        /// </summary>
        private async void Enroll()
        {
            Logger.Log.Info("Enrolling...");

            UpdateButtonsPanel(ButtonsPanelType.Scanning);

            if (SupremaBiometricEnrollmentWindow.EnrollmentInstance.IsSupremaAdvancedEnrollmentEnabled)
            {
                // Cleared so templates from an earlier slot or retry are never ranked together
                // with this finger's captures.
                _advancedEnrollmentFingerprintTemplateCollection.Clear();

                for (int i = 0; i < _maxNumberOfAdvancedEnrollmentAttempts; i++)
                {
                    ShowMessage(MessageType.PutFingerMessage);

                    await GetSingleFingerprintTemplateTask();
                    if (_gettingFingerprintTemplateFailed)
                    {
                        ShowSomethingWentWrongError();
                        return;
                    }

                    FillFingerIcon(i);

                    // Each capture is a new object, so adding the field's current reference keeps
                    // the four entries distinct.
                    _advancedEnrollmentFingerprintTemplateCollection.Add(_currentSupremaFingerprintTemplate);
                }

                // Returns an index into the four captures; only that template goes on to the
                // duplicate check.
                int bestTemplateIndex = Suprema.Utilities.Utils.GetBestTemplateIndexInQuality(_advancedEnrollmentFingerprintTemplateCollection);

                // The half-second pause keeps the fully filled icon visible before a result icon
                // replaces it.
                await Task.Delay(500);

                bool? isDupplicated = IsFingerprintTemplateDuplicated(_advancedEnrollmentFingerprintTemplateCollection[bestTemplateIndex].Data);
                if (isDupplicated == null)
                {
                    ShowSomethingWentWrongError();
                    return;
                }
                if (isDupplicated == true)
                {
                    ShowDuplicatedFingerError();
                    return;
                }
                else
                {
                    _finalEnrollmentFingerprintTemplateCollection.Add(_advancedEnrollmentFingerprintTemplateCollection[bestTemplateIndex]);
                    ShowSingleFingerEnrollmentDone();
                    return;
                }
            }
            else
            {
                ShowMessage(MessageType.PutFingerMessage);

                await GetSingleFingerprintTemplateTask();
                if (_gettingFingerprintTemplateFailed)
                {
                    ShowSomethingWentWrongError();
                    return;
                }

                // 3 is the last attempt index, which gives FilledFingger_4, the fully filled icon,
                // after the single capture.
                FillFingerIcon(3);

                await Task.Delay(500);

                bool? isDupplicated = IsFingerprintTemplateDuplicated(_currentSupremaFingerprintTemplate.Data);
                if (isDupplicated == null)
                {
                    ShowSomethingWentWrongError();
                    return;
                }
                if (isDupplicated == true)
                {
                    ShowDuplicatedFingerError();
                    return;
                }
                else
                {
                    _finalEnrollmentFingerprintTemplateCollection.Add(_currentSupremaFingerprintTemplate);
                    ShowSingleFingerEnrollmentDone();
                    return;
                }
            }
        }

        /// <summary>
        /// Returns false when nothing has been accepted yet, without calling the matcher. Returns
        /// true at the first accepted template the matcher reports as OK and verified. Returns null
        /// if a verification call throws, which Enroll shows as the general error. A non-OK status
        /// counts as no match, and the loop continues.
        /// </summary>
        private bool? IsFingerprintTemplateDuplicated(byte[] template)
        {
            if (_finalEnrollmentFingerprintTemplateCollection.Count < 1)
                return false;

            SupremaVerificationResponce supremaVerificationResponce = new SupremaVerificationResponce();
            for (int i = 0; i < _finalEnrollmentFingerprintTemplateCollection.Count; i++)
            {
                try
                {
                    supremaVerificationResponce = _supremaApi.VerifyFingerprintTemplate(template, _finalEnrollmentFingerprintTemplateCollection[i].Data);
                    if (supremaVerificationResponce.StatusCode == SupremaMatcherStatucCode.OK && supremaVerificationResponce.Verified == true)
                        return true;
                }
                catch (Exception ex)
                {
                    Logger.Log.Error(string.Format("Finger template verification failed with status code {0}. Error {1}", supremaVerificationResponce.StatusCode, ex));
                    return null;
                }
            }

            return false;
        }

        /// <summary>
        /// The lists and the current template must exist before Enroll, which clears and adds to
        /// them. The current template starts with a buffer of MaxTemplateSize bytes until the first
        /// capture replaces the object.
        /// </summary>
        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            _supremaApi = SupremaBiometricEnrollmentWindow.EnrollmentInstance.SupremaApi;
            _advancedEnrollmentFingerprintTemplateCollection = new List<SupremaFingerprintTemplate>();
            _finalEnrollmentFingerprintTemplateCollection = new List<SupremaFingerprintTemplate>();
            _currentSupremaFingerprintTemplate = new SupremaFingerprintTemplate();
            _currentSupremaFingerprintTemplate.Data = new byte[_supremaApi.MaxTemplateSize];
            Enroll();
        }
    }
}
