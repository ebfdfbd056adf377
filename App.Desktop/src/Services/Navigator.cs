using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace App.Desktop.Services;

/// <summary>
/// Moves the main window's frame between pages. Each navigation gets a fresh page from the
/// service provider; an optional parameter waits until the new page takes it.
/// </summary>
public sealed class Navigator(IServiceProvider services)
{
    private Frame? _frame;
    private object? _parameter;

    /// <summary>Raised with the page type after every navigation, back and forward included.</summary>
    public event EventHandler<Type>? Navigated;

    /// <summary>The page shown now; null before the first navigation.</summary>
    public Page? CurrentPage => _frame?.Content as Page;

    public Type? CurrentPageType => _frame?.Content?.GetType();

    /// <summary>Uses <paramref name="frame"/> for every later navigation.</summary>
    public void Attach(Frame frame)
    {
        _frame = frame;
        frame.Navigated += (_, e) =>
        {
            if (e.Content is not null)
            {
                Navigated?.Invoke(this, e.Content.GetType());
            }
        };
    }

    /// <summary>
    /// Shows a new page of <paramref name="pageType"/>. The page reads
    /// <paramref name="parameter"/> once through <see cref="TakeParameter"/>.
    /// </summary>
    public void Navigate(Type pageType, object? parameter = null)
    {
        if (_frame is null)
        {
            throw new InvalidOperationException("The navigator is not attached to a frame.");
        }

        _parameter = parameter;
        // A page type that is not registered (e.g. from --page=) is still built with its
        // constructor's services.
        _frame.Navigate(ActivatorUtilities.GetServiceOrCreateInstance(services, pageType));
    }

    /// <summary>Returns the parameter of the last navigation and forgets it.</summary>
    public object? TakeParameter()
    {
        var parameter = _parameter;
        _parameter = null;
        return parameter;
    }
}
