// Stand-in for the KeudellCoding.Blazor.AdvancedBlazorSelect2 package: a multi-select that adds and removes the chosen items in the list given as Value.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace KeudellCoding.Blazor.AdvancedBlazorSelect2
{
    /// <summary>
    /// Rendered here as plain badges, a text box and a list in Blazor markup. The package itself
    /// wraps the jQuery Select2 widget through JavaScript interop.
    /// </summary>
    public class Select2<TItem, TSource> : ComponentBase
    {
        private string filter = string.Empty;
        private List<TItem> options = new List<TItem>();

        [Parameter] public TSource Datasource { get; set; }
        [Parameter] public Func<TItem, string> IdSelector { get; set; }
        [Parameter] public Func<TItem, string> TextSelector { get; set; }
        [Parameter] public Func<TSource, string, CancellationToken, Task<List<TItem>>> FilterFunction { get; set; }
        [Parameter] public Func<TSource, string, CancellationToken, Task<TItem>> GetElementById { get; set; }
        [Parameter] public bool Multiselect { get; set; }
        [Parameter] public List<TItem> Value { get; set; }

        protected override async Task OnParametersSetAsync() => options = Datasource == null ? options : await FilterFunction(Datasource, filter, CancellationToken.None);

        private async Task OnFilter(ChangeEventArgs e)
        {
            filter = e.Value?.ToString() ?? string.Empty;
            options = await FilterFunction(Datasource, filter, CancellationToken.None);
        }

        private async Task Add(string id)
        {
            var item = await GetElementById(Datasource, id, CancellationToken.None);
            if (item == null || Value.Exists(chosen => IdSelector(chosen) == id))
                return;
            if (!Multiselect)
                Value.Clear();
            Value.Add(item);
        }

        private void Remove(TItem item) => Value.Remove(item);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "select2");
            foreach (var item in Value)
            {
                builder.OpenElement(2, "span");
                builder.AddAttribute(3, "class", "badge bg-secondary me-1 select2-choice");
                builder.AddContent(4, TextSelector(item));
                builder.OpenElement(5, "button");
                builder.AddAttribute(6, "type", "button");
                builder.AddAttribute(7, "class", "btn-close");
                builder.AddAttribute(8, "onclick", EventCallback.Factory.Create(this, () => Remove(item)));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(9, "input");
            builder.AddAttribute(10, "type", "text");
            builder.AddAttribute(11, "class", "form-control");
            builder.AddAttribute(12, "placeholder", "Search");
            builder.AddAttribute(13, "value", filter);
            builder.AddAttribute(14, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFilter));
            builder.CloseElement();
            builder.OpenElement(15, "ul");
            builder.AddAttribute(16, "class", "list-group");
            foreach (var item in options)
            {
                if (Value.Exists(chosen => IdSelector(chosen) == IdSelector(item)))
                    continue;
                builder.OpenElement(17, "li");
                builder.AddAttribute(18, "class", "list-group-item select2-option");
                builder.AddAttribute(19, "onclick", EventCallback.Factory.Create(this, () => Add(IdSelector(item))));
                builder.AddContent(20, TextSelector(item));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
