/*
 * Names the ways a license check can fail, and defines an exception that carries one of them so
 * handlers can switch on Problem instead of parsing message text.
 */
namespace ListenTranslate.Core;

/// <summary>许可证失败原因。</summary>
public enum LicenseProblem
{
    /// <summary>连不上许可证服务。</summary>
    Network,
    /// <summary>答复不可信。</summary>
    Untrusted,
    /// <summary>许可证已停用。</summary>
    Suspended,
    /// <summary>许可证已作废。</summary>
    Revoked,
    /// <summary>许可证未激活。</summary>
    NotActivated,
    /// <summary>许可证已到期。</summary>
    Expired,
    /// <summary>该许可证已绑定到另一台设备。</summary>
    DeviceMismatch,
    /// <summary>试用状态与服务器冲突。</summary>
    TrialConflict,
    /// <summary>启用码来自另一台设备。</summary>
    FromAnotherDevice,
}

/// <summary>许可证错误。</summary>
public sealed class LicenseException : Exception
{
    /// <summary>失败原因。</summary>
    public LicenseProblem Problem { get; }

    /// <summary>
    /// The message is the enum member's name, such as "DeviceMismatch"; a value outside the enum
    /// becomes its number as text.
    /// </summary>
    public LicenseException(LicenseProblem problem) : base(problem.ToString()) => Problem = problem;
}
