// Stand-in for SharpVectors.Converters.FileSvgReader. SVG rendering is the library's, so every read
// gives an empty drawing.
using System;
using System.IO;
using System.Windows.Media;
using SharpVectors.Renderers.Wpf;

namespace SharpVectors.Converters
{
    public class FileSvgReader : IDisposable
    {
        public FileSvgReader(WpfDrawingSettings settings, bool isEmbedded)
        {
        }

        public DrawingGroup Read(Uri svgUri)
        {
            return new DrawingGroup();
        }

        public DrawingGroup Read(string svgFileName)
        {
            return new DrawingGroup();
        }

        public DrawingGroup Read(Stream svgStream)
        {
            return new DrawingGroup();
        }

        public void Dispose()
        {
        }
    }
}
