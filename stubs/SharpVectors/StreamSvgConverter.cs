// Stand-in for SharpVectors.Converters.StreamSvgConverter. SVG rendering is the library's, so a
// conversion succeeds with an empty drawing and writes nothing to the output stream.
using System;
using System.IO;
using System.Windows.Media;
using SharpVectors.Renderers.Wpf;

namespace SharpVectors.Converters
{
    public class StreamSvgConverter : IDisposable
    {
        public StreamSvgConverter(WpfDrawingSettings settings)
        {
        }

        public DrawingGroup Drawing { get; private set; }

        public bool Convert(Stream svgStream, Stream outputStream)
        {
            Drawing = new DrawingGroup();
            return true;
        }

        public void Dispose()
        {
        }
    }
}
