/*
 * Service message kinds, numbered from 1: a failed block and a lock.
 */
namespace PrireTia.CHDU
{
    public enum EServiceMessage
    {
        FailBlock = 1,
        LockChdu = 2
    }
}
