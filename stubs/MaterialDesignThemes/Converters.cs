// MaterialDesignThemes パッケージの代わりのスタブ (stand-in)。
// MainPage.xaml.cs が using MaterialDesignThemes.Wpf.Converters; を書くので、その名前空間だけを置く（型は使われていない）。
namespace MaterialDesignThemes.Wpf.Converters
{
    internal static class NamespaceMarker
    {
    }
}
