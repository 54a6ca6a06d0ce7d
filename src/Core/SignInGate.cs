using System.Runtime.CompilerServices;

namespace NorneVik.Core;

/// <summary>
/// Observable flag the shell binds to while a web sign-in is in progress.
/// </summary>
public sealed class SignInGate : Observable
{
    /// <summary>
    /// One shared instance, so every binding sees the same flag; the private constructor keeps it
    /// single.
    /// </summary>
    public static readonly SignInGate Shared = new();

    bool _isActive;
    public bool IsActive { get => _isActive; private set => SetProperty(ref _isActive, value); }

    SignInGate() {}

    public void Begin() => IsActive = true;

    public void End() => IsActive = false;
}
