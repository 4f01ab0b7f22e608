/*
 * Defines two distinct single-bit integer flags that can be combined with bitwise OR.
 */
namespace CaltaLio
{
    public class IObjectSafetyEnums
    {
        public const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;
        public const int INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002;

    }
}
