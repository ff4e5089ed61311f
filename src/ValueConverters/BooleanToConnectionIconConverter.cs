/*
 * Maps a bool to one of two ImageSource values set as TrueValue and FalseValue.
 */
using System.Windows.Media;

namespace Obdavex.ValueConverters
{
    public class BooleanToConnectionIconConverter : BooleanToValueConverter<ImageSource>
    {
    }
}
