/*
 * Lists the reasons a license can fail verification.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ListenTranslate.Core;

public enum LicenseProblem
{
    Malformed, BadSignature, OtherDevice, Expired
}
