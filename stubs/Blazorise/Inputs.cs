// Stand-in for the Blazorise package: input components that bind a value and report it to the enclosing Validation.
using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Blazorise
{
    /// <summary>Holds the current value, hands changes to the page and then to the enclosing Validation.</summary>
    public abstract class BaseInput<TValue> : ComponentBase
    {
        protected TValue CurrentValue;

        [CascadingParameter] public Validation ParentValidation { get; set; }
        protected abstract TValue BoundValue { get; }
        protected abstract EventCallback<TValue> BoundValueChanged { get; }
        protected virtual LambdaExpression BoundExpression => null;

        protected override void OnInitialized() => ParentValidation?.Attach(() => CurrentValue, BoundExpression);

        protected override void OnParametersSet() => CurrentValue = BoundValue;

        protected async Task SetValue(TValue value)
        {
            CurrentValue = value;
            await BoundValueChanged.InvokeAsync(value);
            ParentValidation?.OnValueChanged();
        }

        protected void Input(RenderTreeBuilder builder, string type, string className, object value, string eventName, Func<string, Task> changed)
        {
            builder.OpenElement(20, "input");
            builder.AddAttribute(21, "type", type);
            builder.AddAttribute(22, "class", className);
            builder.AddAttribute(23, "value", value);
            builder.AddAttribute(24, eventName, EventCallback.Factory.Create<ChangeEventArgs>(this, e => changed(Convert.ToString(e.Value, CultureInfo.InvariantCulture))));
        }
    }

    public class TextEdit : BaseInput<string>
    {
        [Parameter] public string Text { get; set; }
        [Parameter] public EventCallback<string> TextChanged { get; set; }
        [Parameter] public Expression<Func<string>> TextExpression { get; set; }
        [Parameter] public string Placeholder { get; set; }
        [Parameter] public bool Autofocus { get; set; }
        [Parameter] public RenderFragment Feedback { get; set; }
        [Parameter] public MaskType? MaskType { get; set; }
        [Parameter] public string EditMask { get; set; }
        protected override string BoundValue => Text;
        protected override EventCallback<string> BoundValueChanged => TextChanged;
        protected override LambdaExpression BoundExpression => TextExpression;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            Input(builder, "text", "form-control", CurrentValue, "oninput", OnInput);
            builder.AddAttribute(25, "placeholder", Placeholder);
            builder.AddAttribute(26, "autofocus", Autofocus);
            builder.CloseElement();
            builder.AddContent(27, Feedback);
        }

        private async Task OnInput(string text)
        {
            if (MaskType == Blazorise.MaskType.RegEx && !Masked(text))
            {
                // Refused: render the typed text once, then the previous text again so the element shows it.
                var previous = CurrentValue;
                CurrentValue = text;
                await Task.Yield();
                CurrentValue = previous;
                return;
            }
            await SetValue(text);
        }

        private bool Masked(string text)
        {
            try { return Regex.IsMatch(text ?? string.Empty, EditMask ?? string.Empty); }
            catch (ArgumentException) { return true; }
        }
    }

    public class Check<TValue> : BaseInput<TValue>
    {
        [Parameter] public TValue Checked { get; set; }
        [Parameter] public EventCallback<TValue> CheckedChanged { get; set; }
        [Parameter] public Expression<Func<TValue>> CheckedExpression { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }
        protected override TValue BoundValue => Checked;
        protected override EventCallback<TValue> BoundValueChanged => CheckedChanged;
        protected override LambdaExpression BoundExpression => CheckedExpression;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "class", "form-check");
            Input(builder, "checkbox", "form-check-input", null, "onchange", value => SetValue((TValue)(object)bool.Parse(value)));
            builder.AddAttribute(25, "checked", Equals(CurrentValue, true));
            builder.CloseElement();
            builder.AddContent(26, ChildContent);
            builder.CloseElement();
        }
    }

    public class RadioGroup<TValue> : BaseInput<TValue>
    {
        [Parameter] public string Name { get; set; }
        [Parameter] public TValue CheckedValue { get; set; }
        [Parameter] public EventCallback<TValue> CheckedValueChanged { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }
        protected override TValue BoundValue => CheckedValue;
        protected override EventCallback<TValue> BoundValueChanged => CheckedValueChanged;
        internal TValue Current => CurrentValue;
        internal Task Choose(TValue value) => SetValue(value);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "radio-group");
            Element.Cascade(builder, this, ChildContent);
            builder.CloseElement();
        }
    }

    public class Radio<TValue> : ComponentBase
    {
        [CascadingParameter] public RadioGroup<TValue> Group { get; set; }
        [Parameter] public TValue Value { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "label");
            builder.AddAttribute(1, "class", "form-check form-check-inline");
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "type", "radio");
            builder.AddAttribute(4, "class", "form-check-input");
            builder.AddAttribute(5, "name", Group?.Name);
            builder.AddAttribute(6, "checked", Group != null && Equals(Group.Current, Value));
            builder.AddAttribute(7, "onchange", EventCallback.Factory.Create(this, () => Group?.Choose(Value)));
            builder.CloseElement();
            builder.AddContent(8, ChildContent);
            builder.CloseElement();
        }
    }

    public class Select<TValue> : BaseInput<TValue>
    {
        [Parameter] public TValue SelectedValue { get; set; }
        [Parameter] public EventCallback<TValue> SelectedValueChanged { get; set; }
        [Parameter] public string Style { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }
        protected override TValue BoundValue => SelectedValue;
        protected override EventCallback<TValue> BoundValueChanged => SelectedValueChanged;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "select");
            builder.AddAttribute(1, "class", "form-select");
            builder.AddAttribute(2, "style", Style);
            builder.AddAttribute(3, "value", CurrentValue?.ToString());
            builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                SetValue(BindConverter.TryConvertTo<TValue>(e.Value, CultureInfo.InvariantCulture, out var value) ? value : default)));
            builder.AddContent(5, ChildContent);
            builder.CloseElement();
        }
    }

    public class SelectItem<TValue> : ComponentBase
    {
        [Parameter] public TValue Value { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "option");
            builder.AddAttribute(1, "value", Value?.ToString());
            builder.AddContent(2, ChildContent);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// This stub renders the browser's plain date input. Blazorise's DatePicker draws its calendar
    /// with the flatpickr script, and it is Blazorise's DateEdit that uses the native input.
    /// </summary>
    public class DatePicker<TValue> : BaseInput<TValue>
    {
        [Parameter] public TValue Date { get; set; }
        [Parameter] public EventCallback<TValue> DateChanged { get; set; }
        [Parameter] public RenderFragment Feedback { get; set; }
        protected override TValue BoundValue => Date;
        protected override EventCallback<TValue> BoundValueChanged => DateChanged;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            Input(builder, "date", "form-control", string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd}", CurrentValue), "onchange",
                text => SetValue(DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? (TValue)(object)date : default));
            builder.CloseElement();
            builder.AddContent(25, Feedback);
        }
    }

    public class TimeEdit<TValue> : BaseInput<TValue>
    {
        [Parameter] public TValue Time { get; set; }
        [Parameter] public EventCallback<TValue> TimeChanged { get; set; }
        [Parameter] public Expression<Func<TValue>> TimeExpression { get; set; }
        [Parameter] public int Step { get; set; }
        protected override TValue BoundValue => Time;
        protected override EventCallback<TValue> BoundValueChanged => TimeChanged;
        protected override LambdaExpression BoundExpression => TimeExpression;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            Input(builder, "time", "form-control", string.Format(CultureInfo.InvariantCulture, "{0:hh\\:mm}", CurrentValue), "onchange",
                text => SetValue(TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out var time) ? (TValue)(object)time : default));
            builder.AddAttribute(25, "step", Step);
            builder.CloseElement();
        }
    }
}
