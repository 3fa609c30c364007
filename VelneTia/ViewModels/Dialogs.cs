/*
 * Gives each dialog an outcome that callers can await. The base class holds a TaskCompletionSource
 * and exposes it through Result. Every command ends the dialog by calling Close with true or
 * false, and only the first call sets the outcome. The error dialog takes its text from a
 * LauncherException's fields, or from a generic fallback for any other exception, and copies that
 * text through a delegate that the view supplies. The confirm dialog only holds labels and a
 * danger flag for the view to bind.
 */
using System.Threading.Tasks;
using Brarivo.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace VelneTia.ViewModels;
/// <summary>A message box you can await.</summary>
public abstract partial class DialogViewModel : ObservableObject
{
    /// <summary>
    /// RunContinuationsAsynchronously keeps code that awaits Result from running inline inside
    /// Close, which is called from a command handler.
    /// </summary>
    private readonly TaskCompletionSource<bool> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public Task<bool> Result => _result.Task;

    /// <summary>
    /// TrySetResult keeps the first answer if Close is called again, for example retry then
    /// dismiss, and does not throw on the later calls.
    /// </summary>
    public void Close(bool accepted) => _result.TrySetResult(accepted);
}

/// <summary>Something went wrong: say what, say what now, and offer to try again.</summary>
public sealed partial class ErrorDialogViewModel : DialogViewModel
{
    /// <summary>Turn any exception into a friendly message.</summary>
    public static ErrorDialogViewModel From(System.Exception ex) => ex is LauncherException le
        ? new ErrorDialogViewModel(le.Title, le.Advice, le.Details, le.Retryable)
        : new ErrorDialogViewModel("Something went wrong.",
            "Please try again. If it keeps happening, send the log file to support.",
            $"{ex.GetType().Name}: {ex.Message}", canRetry: true);

    public ErrorDialogViewModel(string title, string advice, string details, bool canRetry)
    {
        Title = title; Advice = advice; Details = details; CanRetry = canRetry;
        // Retry and dismiss both close the dialog, and the caller tells them apart only by the
        // bool, where true means retry.
        RetryCommand = new RelayCommand(() => Close(true));
        DismissCommand = new RelayCommand(() => Close(false));
        CopyCommand = new AsyncRelayCommand(CopyAsync);
    }

    public string Title { get; }
    public string Advice { get; }
    public string Details { get; }
    public bool HasDetails => !string.IsNullOrEmpty(Details);
    public bool CanRetry { get; }

    public IRelayCommand RetryCommand { get; }
    public IRelayCommand DismissCommand { get; }
    public IAsyncRelayCommand CopyCommand { get; }

    /// <summary>Copies the error text to the system clipboard.</summary>
    public System.Func<string, Task>? Clipboard { get; set; }

    /// <summary>
    /// Does nothing while Clipboard is unset, so the command can run before the view wires up the
    /// delegate.
    /// </summary>
    private async Task CopyAsync()
    {
        // The copied text is the title, the advice, a blank line, then the details.
        if (Clipboard is not null)
            await Clipboard($"{Title}\n{Advice}\n\n{Details}");
    }
}

/// <summary>Asks the user to confirm an action before it happens.</summary>
public sealed partial class ConfirmDialogViewModel : DialogViewModel
{
    public ConfirmDialogViewModel(string title, string message, string confirm, string cancel = "Cancel", bool destructive = false)
    {
        Title = title; Message = message; ConfirmText = confirm; CancelText = cancel; IsDanger = destructive;
        ConfirmCommand = new RelayCommand(() => Close(true));
        CancelCommand = new RelayCommand(() => Close(false));
    }

    public string Title { get; }
    public string Message { get; }
    public string ConfirmText { get; }
    public string CancelText { get; }
    public bool IsDanger { get; }
    public IRelayCommand ConfirmCommand { get; }
    public IRelayCommand CancelCommand { get; }
}
