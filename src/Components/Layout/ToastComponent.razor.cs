/*
 * Shows a stack of toast notifications raised through ToastService. OnInitialized subscribes
 * ShowToast to the service's OnShow event, and Dispose removes it. Each event appends a
 * ToastMessage and redraws. A toast leaves the list when its close button is clicked or, for a
 * positive duration, after that many milliseconds.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Timers;
using MAUI.Blazor.Services;

namespace MAUI.Blazor.Components.Layout;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

public class ToastComponent : ComponentBase, IDisposable
{
    [Inject] private ToastService ToastService { get; set; }
    /// <summary>
    /// List order is display order, with the newest toast appended last.
    /// </summary>
    private List<ToastMessage> ToastMessages { get; set; } = new List<ToastMessage>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Toast msgs
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "toast-container position-fixed bottom-0 end-0 p-3");
        builder.AddAttribute(2, "style", "z-index: 1050;");
        // Toast Templates
        foreach (var toast in ToastMessages)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "toast show " + toast.CssClass);
            builder.AddAttribute(5, "role", "alert");
            builder.AddAttribute(6, "aria-live", "assertive");
            builder.AddAttribute(7, "aria-atomic", "true");
            builder.AddAttribute(8, "style", "min-width: 500px;");
            // Toast Header
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "toast-header");
            builder.OpenElement(11, "strong");
            builder.AddAttribute(12, "class", "me-auto");
            builder.AddContent(13, toast.Title);
            builder.CloseElement(); // Close: strong
            builder.AddMarkupContent(14, "\r\n                ");
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", "btn-close");
            builder.AddAttribute(18, "aria-label", "Close");
            // The lambda captures this iteration's toast. Closing therefore removes that exact
            // instance by reference, even when several toasts share the same text.
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveToast(toast)));
            builder.CloseElement(); // Close: button
            builder.CloseElement(); // Close: div (header)
            builder.AddMarkupContent(20, "\r\n            ");
            // Toast Body
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "toast-body");
            builder.AddContent(23, toast.Message);
            builder.CloseElement(); // Close: div (body)
            builder.CloseElement(); // Close: div (toast)
        }
        builder.CloseElement(); // Close: div (container)
    }
    protected override void OnInitialized()
    {
        // Subscribe to the OnShow event
        ToastService.OnShow += ShowToast;
    }

    public void Dispose()
    {
        ToastService.OnShow -= ShowToast;
    }

    /// <summary>
    /// Maps the type to Bootstrap colours. Any type not listed, such as "warn", keeps the grey
    /// default, while "error" gives bg-danger. A duration of 0 or less keeps the toast until its
    /// close button is clicked.
    /// </summary>
    private void ShowToast(string type, string title, string message, int duration)
    {
        
        var cssClass = "bg-secondary text-white";
        // Set up Bootstrap class depending on the toast's type
        switch (type)
        {
            case "success":
                cssClass = "bg-success text-white";
                break;
            case "error":
                cssClass = "bg-danger text-white";
                break;
            case "info":
                cssClass = "bg-info text-white";
                break;
        }
        // Create toast object
        var toast = new ToastMessage
        {
            Title = title,
            Message = message,
            CssClass = cssClass
        };
        // Add toast and refresh UI
        ToastMessages.Add(toast);
        StateHasChanged();
        // If duration is over 0, allow toast to display and hide
        if (duration > 0)
        {
            // Runs through the dispatcher. A duration of 5000 removes the toast five seconds
            // later. If it was already closed by hand, Remove finds nothing and only a redraw
            // happens.
            InvokeAsync(async () => {
                // Delay
                await Task.Delay(duration);
                // Remove toast
                RemoveToast(toast);
            });
        }
    }

    private void RemoveToast(ToastMessage toast)
    {
        ToastMessages.Remove(toast);
        StateHasChanged();
    }
    /// <summary>
    /// A class rather than a record, so identity is by reference and two toasts with equal text
    /// stay distinct in the list.
    /// </summary>
    private class ToastMessage
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string CssClass { get; set; }
    }
}
