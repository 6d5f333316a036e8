// Stand-in for the Blazorise package: layout, table, button, alert and modal components rendered as plain HTML.
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Blazorise
{
    public enum Color { Primary, Secondary, Success, Danger, Dark }

    public enum ThemeContrast { Light }

    public enum MaskType { RegEx }

    public interface IFluentSpacing { string Class { get; } }

    public interface IFluentColumn { string Class { get; } }

    /// <summary>Fluent size builder: a size followed by a breakpoint, e.g. IsFull.OnTablet.Is2.OnDesktop.</summary>
    public class FluentSize : IFluentSpacing, IFluentColumn
    {
        private readonly string prefix;
        private string size;
        private readonly List<string> classes = new List<string>();

        public FluentSize(string prefix, string size) { this.prefix = prefix; this.size = size; }

        public FluentSize Is2 => Is("2");
        public FluentSize Is4 => Is("4");
        public FluentSize Is10 => Is("10");
        public FluentSize OnY => On("y");
        public FluentSize OnTablet => On("-md");
        public FluentSize OnDesktop => On("-lg");
        public string Class => string.Join(" ", classes);

        private FluentSize Is(string value) { size = value; return this; }
        private FluentSize On(string breakpoint) { classes.Add(prefix + breakpoint + "-" + size); return this; }
    }

    /// <summary>
    /// Margin.Is4 with no breakpoint adds no class in this stub, because only On adds to the list,
    /// so a Card given it renders as plain card; in Blazorise the same value gives m-4. Followed by
    /// OnY it gives my-4, as in Blazorise.
    /// </summary>
    public static class Margin { public static FluentSize Is4 => new FluentSize("m", "4"); }

    public static class ColumnSize { public static FluentSize IsFull => new FluentSize("col", "12"); }

    /// <summary>An HTML element with a class, extra attributes and child content.</summary>
    public abstract class Element : ComponentBase
    {
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object> Attributes { get; set; }
        protected virtual string Tag => "div";
        protected abstract string Class { get; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, Tag);
            builder.AddMultipleAttributes(1, Attributes);
            builder.AddAttribute(2, "class", Class);
            AddAttributes(builder);
            builder.AddContent(4, ChildContent);
            builder.CloseElement();
        }

        protected virtual void AddAttributes(RenderTreeBuilder builder) { }

        internal static void Cascade<T>(RenderTreeBuilder builder, T value, RenderFragment content)
        {
            builder.OpenComponent<CascadingValue<T>>(10);
            builder.AddAttribute(11, "Value", value);
            builder.AddAttribute(12, "IsFixed", true);
            builder.AddAttribute(13, "ChildContent", content);
            builder.CloseComponent();
        }
    }

    public class Row : Element { protected override string Class => "row"; }
    public class Column : Element { protected override string Class => "col"; }
    public class Card : Element { [Parameter] public IFluentSpacing Margin { get; set; } protected override string Class => "card " + Margin?.Class; }
    public class CardHeader : Element { protected override string Class => "card-header"; }
    public class CardTitle : Element { protected override string Class => "card-title"; }
    public class CardBody : Element { protected override string Class => "card-body"; }
    public class Field : Element { [Parameter] public bool Horizontal { get; set; } protected override string Class => Horizontal ? "mb-3 row" : "mb-3"; }
    public class FieldLabel : Element { [Parameter] public IFluentColumn ColumnSize { get; set; } protected override string Tag => "label"; protected override string Class => "col-form-label " + ColumnSize?.Class; }
    public class FieldBody : Element { [Parameter] public IFluentColumn ColumnSize { get; set; } protected override string Class => ColumnSize?.Class; }
    public class Table : Element { [Parameter] public bool Bordered { get; set; } [Parameter] public bool Narrow { get; set; } protected override string Tag => "table"; protected override string Class => "table" + (Bordered ? " table-bordered" : "") + (Narrow ? " table-sm" : ""); }
    public class TableHeader : Element { [Parameter] public ThemeContrast? ThemeContrast { get; set; } protected override string Tag => "thead"; protected override string Class => ThemeContrast == null ? null : "table-light"; }
    public class TableBody : Element { protected override string Tag => "tbody"; protected override string Class => null; }
    public class TableRow : Element { protected override string Tag => "tr"; protected override string Class => null; }
    public class TableHeaderCell : Element { protected override string Tag => "th"; protected override string Class => null; }
    public class TableRowCell : Element
    {
        [Parameter] public int? ColumnSpan { get; set; }
        protected override string Tag => "td";
        protected override string Class => null;
        protected override void AddAttributes(RenderTreeBuilder builder) => builder.AddAttribute(3, "colspan", ColumnSpan);
    }
    public class AlertDescription : Element { protected override string Tag => "strong"; protected override string Class => "me-2"; }
    public class AlertMessage : Element { protected override string Tag => "span"; protected override string Class => null; }
    public class ModalHeader : Element { protected override string Class => "modal-header"; }
    public class ModalTitle : Element { protected override string Tag => "h5"; protected override string Class => "modal-title"; }
    public class ModalBody : Element { protected override string Class => "modal-body"; }
    public class ModalFooter : Element { protected override string Class => "modal-footer"; }
    public class ModalContent : Element
    {
        [Parameter] public bool Centered { get; set; }
        protected override string Class => Centered ? "modal-dialog modal-dialog-centered" : "modal-dialog";
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", Class);
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "modal-content");
            builder.AddContent(4, ChildContent);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    public class Button : Element
    {
        [Parameter] public Color Color { get; set; }
        [Parameter] public EventCallback Clicked { get; set; }
        [Parameter] public string Style { get; set; }
        protected override string Tag => "button";
        protected override string Class => "btn btn-" + Color.ToString().ToLowerInvariant();
        protected override void AddAttributes(RenderTreeBuilder builder)
        {
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(3, "style", Style);
            builder.AddAttribute(3, "onclick", Clicked);
        }
    }

    /// <summary>Something a CloseButton inside it can hide.</summary>
    public abstract class Hideable : Element
    {
        private bool visible;

        public void Show() => Toggle(true);

        public void Hide() => Toggle(false);

        private void Toggle(bool value)
        {
            visible = value;
            _ = InvokeAsync(StateHasChanged);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (visible)
                Cascade<Hideable>(builder, this, base.BuildRenderTree);
        }
    }

    public class Alert : Hideable { [Parameter] public Color Color { get; set; } protected override string Class => "alert alert-" + Color.ToString().ToLowerInvariant(); }
    public class Modal : Hideable { protected override string Class => "modal d-block"; }

    public class CloseButton : ComponentBase
    {
        [CascadingParameter] public Hideable Owner { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", "btn-close");
            builder.AddAttribute(3, "aria-label", "Close");
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create(this, () => Owner?.Hide()));
            builder.CloseElement();
        }
    }
}
