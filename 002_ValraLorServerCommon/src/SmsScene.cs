/*
 * SMS code scenes, with Register as 1 and ResetPassword as 2.
 */
namespace ValraLor.ServerCommon;

public enum SmsScene
{
    Register = 1,
    ResetPassword = 2
}
