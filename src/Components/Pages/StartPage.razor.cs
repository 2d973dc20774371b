/*
 * Start page for picking or creating a VaM instance record, with the render tree built by hand.
 * OnInitializedAsync loads all instances into the select list. Choosing one loads its name and two
 * paths into the form fields, while "Create new" clears the fields and switches to create mode.
 * The submit button is enabled only when CanUseSelected holds. UseSelectedAsync then creates or
 * updates the record through Db and navigates to /items with the instance id. The state shared by
 * these steps is selectedInstanceId, isNewInstance and the three text fields.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using VarManager.Shared.dto;

namespace VarManager.Components.Pages
{
    /// <summary>
    /// Maps this component to the application root path.
    /// </summary>
    [Route("/")]
    public class StartPage : ComponentBase
    {
        protected List<VamInstanceDto> instances = new();
        protected int? selectedInstanceId;
        /// <summary>
        /// True only between a "Create new" click and a successful save, and it decides between
        /// create and update in UseSelectedAsync.
        /// </summary>
        protected bool isNewInstance;

        /// <summary>
        /// These three fields are null until a selection or a mode switch sets them. CanUseSelected
        /// treats null the same as blank.
        /// </summary>
        protected string instanceName;
        protected string vamPath;
        protected string storagePath;

        [Inject] private SqliteDbService Db { get; set; } = default!;
        [Inject] private NavigationManager Nav { get; set; } = default!;

        protected override async Task OnInitializedAsync()
        {
            await LoadInstancesAsync();
        }

        private async Task LoadInstancesAsync()
        {
            instances = await Db.GetAllVamInstancesAsync();
        }

        /// <summary>
        /// e.Value is the chosen option's value. The placeholder option has an empty value, so the
        /// parse fails and the else branch clears the form. For example, "3" selects id 3 and loads
        /// its fields.
        /// </summary>
        protected async Task OnInstanceChanged(ChangeEventArgs e)
        {
            if (int.TryParse(e.Value?.ToString(), out var id))
            {
                selectedInstanceId = id;
                isNewInstance = false;

                await LoadSelectedInstanceAsync();
            }
            else
            {
                selectedInstanceId = null;
                isNewInstance = false;
                instanceName = "";
                vamPath = "";
                storagePath = "";
            }
        }

        /// <summary>
        /// If no record matches the id, the fields keep their earlier values.
        /// </summary>
        private async Task LoadSelectedInstanceAsync()
        {
            if (selectedInstanceId == null)
                return;

            var instance = await Db.GetVamInstanceByIdAsync(selectedInstanceId.Value);
            if (instance != null)
            {
                instanceName = instance.InstanceName;
                vamPath = instance.VamPath;
                storagePath = instance.StoragePath;
            }
        }

        /// <summary>
        /// The fields are cleared so that values from an earlier selection are not saved as the new
        /// instance.
        /// </summary>
        protected void CreateNewInstanceMode()
        {
            isNewInstance = true;
            selectedInstanceId = null;
            instanceName = "";
            vamPath = "";
            storagePath = "";
        }

        /// <summary>
        /// Every field must contain a non-whitespace character. A name of "A" with a VamPath of " "
        /// gives false.
        /// </summary>
        protected bool CanUseSelected =>
            !string.IsNullOrWhiteSpace(instanceName) &&
            !string.IsNullOrWhiteSpace(vamPath) &&
            !string.IsNullOrWhiteSpace(storagePath);

        protected async Task UseSelectedAsync()
        {
            // Repeats the check behind the disabled button, so a call that bypasses the UI still
            // cannot save incomplete data.
            if (!CanUseSelected) return;

            int activeId;

            if (isNewInstance)
            {
                var dto = new VamInstanceDto
                {
                    InstanceName = instanceName,
                    VamPath = vamPath,
                    StoragePath = storagePath
                };

                // CreateVamInstanceAsync returns the new record's id, which becomes the navigation
                // target.
                activeId = await Db.CreateVamInstanceAsync(dto);

                // refresh list and select new item
                await LoadInstancesAsync();
                // Switches the page to edit mode on the new record, so the state matches an
                // existing selection.
                selectedInstanceId = activeId;
                isNewInstance = false;
            }
            else
            {
                // In practice the form only renders when a selection exists in this branch, so
                // this return stops the save and skips the navigation.
                if (selectedInstanceId == null)
                    return;

                var dto = new VamInstanceDto
                {
                    Id = selectedInstanceId.Value,
                    InstanceName = instanceName,
                    VamPath = vamPath,
                    StoragePath = storagePath
                };

                await Db.UpdateVamInstanceAsync(dto);

                activeId = dto.Id;
            }

            // Passes the chosen id as a query parameter. With forceLoad false, navigation stays
            // inside the running app instead of reloading the page.
            Nav.NavigateTo($"/items?instanceId={activeId}", forceLoad: false);
                    }

        /// <summary>
        /// The sequence numbers are fixed literals. Inside the foreach, each option reuses numbers
        /// 13 to 15 on every pass, which matches how the renderer diffs repeated content.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Static header markup, emitted as a single block.
            builder.AddMarkupContent(0, "<div style=\"display: flex;flex-flow: column; max-width: 100%;align-items: center;\"><b style=\"font-size: xx-large;\">Var manager By ValviZo, v0.1</b>\r\n    <a style=\"width: 20%;\" href=\"https://www.patreon.com/ValviZo\"><img style=\"width: 100%;\" src=\"pessant.png\" alt=\"ValviZo\"></a>\r\n    <i>if you like it, please support me on <a href=\"https://www.patreon.com/ValviZo\">Patreon</a></i></div>\r\n<br>\r\n");

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "style", "display: flex;flex-flow: column; max-width: 100%;align-items: center;");

            // Instance selection
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "mb-3");
            builder.AddAttribute(5, "style", "width: 40%;");
            builder.AddMarkupContent(6, "<label>Select existing instance:</label>\r\n    ");
            builder.OpenElement(7, "select");
            builder.AddAttribute(8, "class", "form-select");
            builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnInstanceChanged));
            builder.OpenElement(10, "option");
            // An attribute with no value gives the placeholder an empty value, which
            // OnInstanceChanged treats as "no selection".
            builder.AddAttribute(11, "value");
            builder.AddContent(12, "-- Select instance --");
            builder.CloseElement();
            foreach (var instance in instances)
            {
                builder.OpenElement(13, "option");
                // The record id becomes the option value that OnInstanceChanged parses back into
                // an int.
                builder.AddAttribute(14, "value", instance.Id);
                builder.AddContent(15, instance.InstanceName);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(16, "\r\n\r\n");

            // Create new button
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "mb-3");
            builder.OpenElement(19, "button");
            builder.AddAttribute(20, "class", "btn btn-secondary");
            builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewInstanceMode));
            builder.AddContent(22, "Create new");
            builder.CloseElement();
            builder.CloseElement();

            // The edit card appears only while creating or when an existing instance is selected.
            if (isNewInstance || selectedInstanceId.HasValue)
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "card p-3");
                builder.AddAttribute(25, "style", "width: 40%;");

                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "mb-3");
                builder.AddMarkupContent(28, "<label>Instance Name</label>\r\n            ");
                builder.OpenElement(29, "input");
                builder.AddAttribute(30, "class", "form-control");
                // Manual two-way binding: FormatValue writes the current text and CreateBinder
                // assigns the field on change. SetUpdatesAttributeName marks "value" as updated by
                // that event. The field changes on onchange, so CanUseSelected only updates after
                // the input loses focus.
                builder.AddAttribute(31, "value", BindConverter.FormatValue(instanceName));
                builder.AddAttribute(32, "onchange", EventCallback.Factory.CreateBinder(this, value => instanceName = value, instanceName));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(33, "\r\n\r\n        ");

                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "mb-3");
                builder.AddMarkupContent(36, "<label>Vam Path</label>\r\n            ");
                builder.OpenElement(37, "input");
                builder.AddAttribute(38, "class", "form-control");
                // Same binding pattern for the VaM path.
                builder.AddAttribute(39, "value", BindConverter.FormatValue(vamPath));
                builder.AddAttribute(40, "onchange", EventCallback.Factory.CreateBinder(this, value => vamPath = value, vamPath));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(41, "\r\n\r\n        ");

                builder.OpenElement(42, "div");
                builder.AddAttribute(43, "class", "mb-3");
                builder.AddMarkupContent(44, "<label>Storage Path</label>\r\n            ");
                builder.OpenElement(45, "input");
                builder.AddAttribute(46, "class", "form-control");
                // Same binding pattern for the storage path.
                builder.AddAttribute(47, "value", BindConverter.FormatValue(storagePath));
                builder.AddAttribute(48, "onchange", EventCallback.Factory.CreateBinder(this, value => storagePath = value, storagePath));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(49, "\r\n\r\n        ");

                builder.OpenElement(50, "button");
                builder.AddAttribute(51, "class", "btn btn-primary");
                builder.AddAttribute(52, "style", "width: 50%;align-self: center;");
                // The button is disabled until all three fields are non-blank.
                builder.AddAttribute(53, "disabled", !CanUseSelected);
                builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UseSelectedAsync));
                builder.AddMarkupContent(55, "\r\n            Use Selected\r\n        ");
                builder.CloseElement();

                builder.CloseElement();
            }

            // Closes the outer column div opened at sequence 1.
            builder.CloseElement();
        }
    }
}
