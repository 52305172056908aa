// Compile-only replacement for the WpfAnimatedGif package: the AnimatedSource attached property
// that part 001's XAML and code set. It shows the image's first frame; no animation.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://wpfanimatedgif.codeplex.com", "WpfAnimatedGif")]

namespace WpfAnimatedGif
{
    public static class ImageBehavior
    {
        public static readonly DependencyProperty AnimatedSourceProperty = DependencyProperty.RegisterAttached(
            "AnimatedSource", typeof(ImageSource), typeof(ImageBehavior), new PropertyMetadata(null, (d, e) => ((Image)d).Source = (ImageSource)e.NewValue));

        public static ImageSource GetAnimatedSource(Image image) { return (ImageSource)image.GetValue(AnimatedSourceProperty); }

        public static void SetAnimatedSource(Image image, ImageSource value) { image.SetValue(AnimatedSourceProperty, value); }
    }
}
