/*
 * An exception type that carries a category, a title used as the exception message, advice text
 * and a retry flag; static factories build the common cases with fixed wording. Details adds the
 * inner exception's type name and message when one exists. ServerCode can only be set by an
 * initializer, so none of the factories fill it.
 */
using System;

namespace Brarivo.Core;

/// <summary>
/// An expected failure with a specific, plain-language explanation.
/// </summary>
public class LauncherException : Exception
{
    /// <summary>
    /// Title goes to the base constructor as the message, so Message and Title match; retryable
    /// defaults to true, and every factory keeps that default.
    /// </summary>
    public LauncherException(
        LauncherErrorKind kind, string title, string advice,
        bool retryable = true, Exception? inner = null) : base(title, inner)
    {
        Kind = kind;
        Title = title;
        Advice = advice;
        Retryable = retryable;
    }

    public LauncherErrorKind Kind { get; }
    public string Title { get; }
    public string Advice { get; }
    public bool Retryable { get; }

    /// <summary>
    /// Machine-readable error code returned by the remote API, when this
    /// failure originated from a known server contract.
    /// </summary>
    public string? ServerCode { get; init; }

    /// <summary>The server refused the request because no build is released.</summary>
    public const string NotReleasedCode = "not_released";

    /// <summary>Copyable troubleshooting detail.</summary>
    public string Details => InnerException is null
        ? Message
        : $"{Message}\n\n{InnerException.GetType().Name}: {InnerException.Message}";

    public static LauncherException Offline(Exception? inner = null) => new(
        LauncherErrorKind.Offline,
        "Unable to connect to the Brarivo update server.",
        "Check your internet connection and try again.",
        inner: inner);

    /// <summary>
    /// A null detail falls back to the generic wait-and-retry advice.
    /// </summary>
    public static LauncherException Server(string? detail = null, Exception? inner = null) => new(
        LauncherErrorKind.ServerUnavailable,
        "The Brarivo update server is not responding.",
        detail ?? "Please try again in a few minutes.",
        inner: inner);

    /// <summary>
    /// Both counts go through Bytes.Format, which clamps negatives to zero, so 1536 and 512 read as
    /// "1.50 KB" and "512 B".
    /// </summary>
    public static LauncherException DiskFull(long required, long available) => new(
        LauncherErrorKind.DiskFull,
        "There is not enough free space on this drive.",
        $"{Core.Bytes.Format(required)} is needed but only {Core.Bytes.Format(available)} is free. " +
        "Free up space or choose another location.");

    public static LauncherException AccessDenied(string path, Exception? inner = null) => new(
        LauncherErrorKind.AccessDenied,
        "The launcher cannot write to the installation folder.",
        $"Windows denied access to {path}. Choose a folder you own, such as C:\\Games, " +
        "or close programs using the game files.",
        inner: inner);

    /// <summary>
    /// The count of three is part of the wording, not a parameter.
    /// </summary>
    public static LauncherException Verification(string path) => new(
        LauncherErrorKind.VerificationFailed,
        "A downloaded file did not pass verification.",
        $"'{path}' was corrupted three times in a row. Check your connection, antivirus or disk, then try again.");
}
