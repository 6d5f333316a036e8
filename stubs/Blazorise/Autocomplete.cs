// Stand-in for the Blazorise.Components package: a text input that lists the matching items of its data to choose from.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Blazorise.Components
{
    public enum AutocompleteFilter { StartsWith, Contains }

    public class Autocomplete<TItem, TValue> : ComponentBase
    {
        private string search;
        private Validation validation;

        [Parameter] public IEnumerable<TItem> Data { get; set; }
        [Parameter] public Func<TItem, string> TextField { get; set; }
        [Parameter] public Func<TItem, TValue> ValueField { get; set; }
        [Parameter] public AutocompleteFilter Filter { get; set; }
        [Parameter] public string Placeholder { get; set; }
        [Parameter] public TValue SelectedValue { get; set; }
        [Parameter] public EventCallback<TValue> SelectedValueChanged { get; set; }
        [Parameter] public string SelectedText { get; set; }
        [Parameter] public EventCallback<string> SelectedTextChanged { get; set; }
        [Parameter] public Action<ValidatorEventArgs> Validator { get; set; }
        [Parameter] public Func<ValidatorEventArgs, CancellationToken, Task> AsyncValidator { get; set; }
        [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> Attributes { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Validator == null && AsyncValidator == null)
            {
                BuildInput(builder);
                return;
            }
            builder.OpenComponent<Validation>(0);
            builder.AddAttribute(1, "Validator", Validator);
            builder.AddAttribute(1, "AsyncValidator", AsyncValidator);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
            {
                BuildInput(content);
                content.OpenComponent<ValidationError>(3);
                content.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(4, value => validation = (Validation)value);
            builder.CloseComponent();
        }

        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender)
                validation?.Attach(() => SelectedValue, null);
        }

        private void BuildInput(RenderTreeBuilder builder)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "autocomplete");
            builder.OpenElement(12, "input");
            builder.AddMultipleAttributes(13, Attributes);
            builder.AddAttribute(14, "type", "text");
            builder.AddAttribute(15, "class", "form-control");
            builder.AddAttribute(16, "placeholder", Placeholder);
            builder.AddAttribute(17, "value", search ?? SelectedText);
            builder.AddAttribute(18, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInput));
            builder.CloseElement();
            if (!string.IsNullOrEmpty(search))
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "dropdown-menu show");
                // This stub lists matches only as links to click and handles no arrow or Enter
                // keys. Blazorise's Autocomplete lets the user move through the list and pick an
                // item from the keyboard.
                foreach (var item in Matches())
                {
                    builder.OpenElement(21, "a");
                    builder.AddAttribute(22, "class", "dropdown-item");
                    builder.AddAttribute(23, "href", "javascript:void(0)");
                    builder.AddAttribute(24, "onclick", EventCallback.Factory.Create(this, () => Choose(item)));
                    builder.AddContent(25, TextField(item));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        private IEnumerable<TItem> Matches() => (Data ?? Enumerable.Empty<TItem>()).Where(item =>
        {
            var text = TextField(item) ?? string.Empty;
            return Filter == AutocompleteFilter.StartsWith
                ? text.StartsWith(search, StringComparison.OrdinalIgnoreCase)
                : text.Contains(search, StringComparison.OrdinalIgnoreCase);
        }).ToList();

        private async Task OnInput(ChangeEventArgs e)
        {
            search = e.Value?.ToString();
            if (Attributes != null && Attributes.TryGetValue("oninput", out var handler) && handler is EventCallback<ChangeEventArgs> callback)
                await callback.InvokeAsync(e);
        }

        private async Task Choose(TItem item)
        {
            search = null;
            SelectedValue = ValueField(item);
            SelectedText = TextField(item);
            await SelectedValueChanged.InvokeAsync(SelectedValue);
            await SelectedTextChanged.InvokeAsync(SelectedText);
            validation?.OnValueChanged();
        }
    }
}
