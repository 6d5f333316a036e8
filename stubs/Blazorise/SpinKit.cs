// Stand-in for the Blazorise.SpinKit package: a loading indicator.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Blazorise.SpinKit
{
    public enum SpinKitType { CircleFade }

    public class SpinKit : ComponentBase
    {
        [Parameter] public SpinKitType Type { get; set; }
        [Parameter] public bool Centered { get; set; }
        [Parameter] public string Size { get; set; }
        [Parameter] public string Color { get; set; }

        /// <summary>
        /// Renders one div with text, where SpinKit draws animated child elements.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "spinkit spinkit-" + Type.ToString().ToLowerInvariant());
            builder.AddAttribute(2, "role", "status");
            builder.AddAttribute(3, "style", $"width:{Size};height:{Size};color:{Color};{(Centered ? "margin:auto;" : "")}");
            builder.AddContent(4, "Loading...");
            builder.CloseElement();
        }
    }
}
