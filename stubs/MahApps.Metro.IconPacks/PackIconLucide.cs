// Stand-in for MahApps.Metro.IconPacks.PackIconLucide: the icon control with its Kind property. It
// draws nothing (the icon geometry is the library's).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/iconpacks", "MahApps.Metro.IconPacks")]

namespace MahApps.Metro.IconPacks
{
    public class PackIconLucide : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            nameof(Kind), typeof(PackIconLucideKind), typeof(PackIconLucide), new PropertyMetadata(default(PackIconLucideKind)));

        public PackIconLucideKind Kind
        {
            get => (PackIconLucideKind)GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }
    }
}
