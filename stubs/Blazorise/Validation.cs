// Stand-in for the Blazorise package: the validation components that the inputs report their values to.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Blazorise
{
    public enum ValidationStatus { None, Success, Error }

    public enum ValidationMode { Auto, Manual }

    public class ValidatorEventArgs : EventArgs
    {
        public ValidatorEventArgs(object value) { Value = value; }
        public object Value { get; }
        public ValidationStatus Status { get; set; }
        public string ErrorText { get; set; }
    }

    public static class ValidationRule
    {
        public static void IsNotEmpty(ValidatorEventArgs e)
        {
            e.Status = string.IsNullOrWhiteSpace(e.Value?.ToString()) ? ValidationStatus.Error : ValidationStatus.Success;
        }
    }

    public class Validations : ComponentBase
    {
        private readonly List<Validation> validations = new List<Validation>();

        [Parameter] public ValidationMode Mode { get; set; }
        /// <summary>
        /// ValidateOnLoad is accepted but never read in this stub, so nothing is validated when the
        /// form first renders; in Blazorise, true with Auto mode validates on load.
        /// </summary>
        [Parameter] public bool ValidateOnLoad { get; set; }
        [Parameter] public object Model { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }

        internal void Add(Validation validation) => validations.Add(validation);

        internal void Remove(Validation validation) => validations.Remove(validation);

        /// <summary>Runs every validator now; true when none of them reports an error.</summary>
        public bool ValidateAll() => validations.ToList().Select(v => v.Validate()).ToList().All(status => status != ValidationStatus.Error);

        public void ClearAll() => validations.ToList().ForEach(v => v.Clear());

        protected override void BuildRenderTree(RenderTreeBuilder builder) => Element.Cascade(builder, this, ChildContent);
    }

    public class Validation : ComponentBase, IDisposable
    {
        private Func<object> value;
        private LambdaExpression expression;
        private CancellationTokenSource running;

        [CascadingParameter] public Validations ParentValidations { get; set; }
        [Parameter] public Action<ValidatorEventArgs> Validator { get; set; }
        [Parameter] public Func<ValidatorEventArgs, CancellationToken, Task> AsyncValidator { get; set; }
        /// <summary>
        /// UsePattern is accepted but never read here, so the input's pattern is never checked; in
        /// Blazorise it validates the value against the input's Pattern.
        /// </summary>
        [Parameter] public bool UsePattern { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }

        public ValidationStatus Status { get; private set; }
        public string ErrorText { get; private set; }
        internal event Action StatusChanged;

        protected override void OnInitialized() => ParentValidations?.Add(this);

        public void Dispose() => ParentValidations?.Remove(this);

        /// <summary>Called by the input inside: how to read its value and which model property it edits.</summary>
        internal void Attach(Func<object> getValue, LambdaExpression valueExpression)
        {
            value = getValue;
            expression = valueExpression;
        }

        internal void OnValueChanged()
        {
            if (ParentValidations?.Mode == ValidationMode.Auto)
                Validate();
        }

        internal ValidationStatus Validate()
        {
            var args = new ValidatorEventArgs(value?.Invoke());
            if (AsyncValidator != null)
            {
                running?.Cancel();
                var mine = running = new CancellationTokenSource();
                var task = AsyncValidator(args, mine.Token);
                if (!task.IsCompleted)
                {
                    _ = Finish(task, args, mine);
                    return Status;
                }
                if (!task.IsCompletedSuccessfully)
                    return Status;
            }
            else if (Validator != null)
                Validator(args);
            else if (!ValidateAnnotations(args))
                return Status;
            Set(args.Status, args.ErrorText);
            return Status;
        }

        internal void Clear() => Set(ValidationStatus.None, null);

        private async Task Finish(Task task, ValidatorEventArgs args, CancellationTokenSource mine)
        {
            try { await task; }
            catch (OperationCanceledException) { return; }
            if (running == mine)
                Set(args.Status, args.ErrorText);
        }

        private bool ValidateAnnotations(ValidatorEventArgs args)
        {
            var model = ParentValidations?.Model;
            if (model == null || expression?.Body is not MemberExpression member || model.GetType().GetProperty(member.Member.Name) == null)
                return false;
            var results = new List<ValidationResult>();
            var valid = System.ComponentModel.DataAnnotations.Validator.TryValidateProperty(args.Value, new ValidationContext(model) { MemberName = member.Member.Name }, results);
            args.Status = valid ? ValidationStatus.Success : ValidationStatus.Error;
            args.ErrorText = results.FirstOrDefault()?.ErrorMessage;
            return true;
        }

        private void Set(ValidationStatus status, string errorText)
        {
            Status = status;
            ErrorText = errorText;
            StatusChanged?.Invoke();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder) => Element.Cascade(builder, this, ChildContent);
    }

    /// <summary>Shows the enclosing Validation's error, or its own content, while the status is Error.</summary>
    public class ValidationError : ComponentBase, IDisposable
    {
        [CascadingParameter] public Validation ParentValidation { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void OnInitialized()
        {
            if (ParentValidation != null)
                ParentValidation.StatusChanged += Refresh;
        }

        public void Dispose()
        {
            if (ParentValidation != null)
                ParentValidation.StatusChanged -= Refresh;
        }

        private void Refresh() => InvokeAsync(StateHasChanged);

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (ParentValidation?.Status != ValidationStatus.Error)
                return;
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "invalid-feedback d-block");
            if (ChildContent != null)
                builder.AddContent(2, ChildContent);
            else
                builder.AddContent(3, ParentValidation.ErrorText);
            builder.CloseElement();
        }
    }
}
