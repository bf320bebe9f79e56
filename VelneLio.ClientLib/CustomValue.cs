/*
 * Holds a single key and value pair as two settable strings.
 */
namespace VelneLio.ClientLib
{
    public class CustomValue
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
