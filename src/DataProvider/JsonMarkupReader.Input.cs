// JsonMarkupReader: the array mode setting and the check at the end of the input.
namespace DataProvider
{
    internal sealed partial class JsonMarkupReader
    {
        public void SetArrayMode(bool value) { arrayMode = value; }
        public void EndOfInput()
        {
            if (state != StateDone) throw new ExceptionFormatter(10232, "Invalid JSON markup.");
        }
    }
}
