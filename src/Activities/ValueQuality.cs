/*
 * Named uint constants for the quality levels good, bad and uncertain.
 */
namespace CYVIVEX.Interface.Module.OPCUA.Activities
{
    public static class ValueQuality
    {
        public const uint GOOD = 0x00000000;
        public const uint BAD = 0x80000000;
        public const uint UNCERTAIN = 0x40000000;
    }
}
