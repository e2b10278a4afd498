// Stand-in for the WPF control of Microsoft.AspNetCore.Components.WebView.Wpf, which the package
// registry does not serve. It holds what the desktop app sets (services, host page, root
// components) and the initialisation event, so that the app builds; it renders nothing.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>Stand-in: the WPF element that would host the Blazor UI in a WebView2.</summary>
public class BlazorWebView : Control
{
    public static readonly DependencyProperty ServicesProperty =
        DependencyProperty.Register(nameof(Services), typeof(IServiceProvider), typeof(BlazorWebView));

    public static readonly DependencyProperty HostPageProperty =
        DependencyProperty.Register(nameof(HostPage), typeof(string), typeof(BlazorWebView));

    private static readonly DependencyPropertyKey RootComponentsPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(RootComponents), typeof(RootComponentsCollection), typeof(BlazorWebView), new PropertyMetadata(null));

    public static readonly DependencyProperty RootComponentsProperty = RootComponentsPropertyKey.DependencyProperty;

    public BlazorWebView() => SetValue(RootComponentsPropertyKey, new RootComponentsCollection());

    public IServiceProvider Services
    {
        get => (IServiceProvider)GetValue(ServicesProperty);
        set => SetValue(ServicesProperty, value);
    }

    public string HostPage
    {
        get => (string)GetValue(HostPageProperty);
        set => SetValue(HostPageProperty, value);
    }

    public RootComponentsCollection RootComponents => (RootComponentsCollection)GetValue(RootComponentsProperty);

    /// <summary>Raised once the WebView2 is ready; the stand-in has none and never raises it.</summary>
    public event EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized { add { } remove { } }
}

/// <summary>Stand-in: the root components of a <see cref="BlazorWebView"/>.</summary>
public class RootComponentsCollection : ObservableCollection<RootComponent>
{
}

/// <summary>Stand-in: a component type and the selector of the element it is rendered into.</summary>
public class RootComponent
{
    public string Selector { get; set; } = "";

    public Type? ComponentType { get; set; }
}

/// <summary>Stand-in: carries the WebView2 of an initialised <see cref="BlazorWebView"/>.</summary>
public class BlazorWebViewInitializedEventArgs : EventArgs
{
    public required Microsoft.Web.WebView2.Wpf.WebView2 WebView { get; init; }
}

/// <summary>Stand-in: registers what a <see cref="BlazorWebView"/> needs.</summary>
public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services)
    {
        services.AddBlazorWebView();
        return services;
    }
}
