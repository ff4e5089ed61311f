/*
 * Maps a bool to one of two strings set as TrueValue and FalseValue.
 */
namespace Obdavex.ValueConverters
{
    public class BooleanToStringConverter : BooleanToValueConverter<string>
    {
    }
}
