// Stand-in for SharpVectors.Renderers.Wpf.WpfDrawingSettings: the two options the app sets.
namespace SharpVectors.Renderers.Wpf
{
    public class WpfDrawingSettings
    {
        public bool IncludeRuntime { get; set; }

        public bool TextAsGeometry { get; set; }
    }
}
