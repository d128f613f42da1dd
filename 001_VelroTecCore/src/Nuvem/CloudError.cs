/*
 * Cloud error codes are numbered from 1, so default(CloudError) is 0 and matches no member.
 */
namespace VelroTec.Core.Nuvem;

public enum CloudError : uint
{
    Offline = 1, Expired = 2, BadLogin = 3, BadCode = 4, NotConfirmed = 5,
    Exists = 6, Wait = 7, Refused = 8, Server = 9, BadResponse = 10
}
