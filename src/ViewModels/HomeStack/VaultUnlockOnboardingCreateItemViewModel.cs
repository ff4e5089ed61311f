/*
 * Backs an onboarding screen where the user fills in a first vault item from a chosen template
 * tile. ApplyTemplateSelection is the entry point: it stores the tile, picks the icon, glyph,
 * title and section heading, then BuildTemplateFields turns the template's field definitions into
 * OnboardingTemplateFieldRow entries with labels, types, icons, prefilled values and select
 * options. SaveCustomField adds user-defined rows to a second collection. Rows in both collections
 * are subscribed to DynamicField_PropertyChanged, so edits re-raise the password-criteria
 * properties, which are computed from the first password row among the template rows. An optional
 * attachment image is picked through a file dialog, and its file name and formatted size are
 * exposed for display.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Caliburn.Micro;
using MahApps.Metro.IconPacks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Obdavex.ApiManager;
using Obdavex.Properties;

namespace Obdavex.ViewModels.HomeStack
{
    public class VaultUnlockOnboardingCreateItemViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Tile passed to the last ApplyTemplateSelection call; it may be null, which resets the
        /// screen to the generic "Item" state.
        /// </summary>
        private VaultUnlockTemplateTileViewModel _selectedTemplate;
        /// <summary>
        /// Rows built from the selected template's field definitions. Each row is subscribed to
        /// DynamicField_PropertyChanged while it is in this collection and unsubscribed before the
        /// collection is cleared.
        /// </summary>
        private readonly BindableCollection<OnboardingTemplateFieldRow> _dynamicFields = new BindableCollection<OnboardingTemplateFieldRow>();
        private string _titleValue = string.Empty;
        private string _selectedTemplateIconUrl = string.Empty;
        /// <summary>
        /// Glyph shown when there is no template icon. It starts as "+" and is replaced by the
        /// tile's FallbackGlyph on selection; if that is blank, SelectedTemplateGlyph falls back to
        /// the title's initial.
        /// </summary>
        private string _selectedTemplateGlyph = "+";
        /// <summary>
        /// Feeds DynamicDetailsTitle. It is set by ApplyTemplateSelection and falls back to "Item"
        /// when nothing is selected.
        /// </summary>
        private string _selectedTemplateName = "Item";
        private string _selectedAttachmentImagePath = string.Empty;
        private string _newCustomFieldType = string.Empty;
        private string _newCustomFieldName = string.Empty;
        /// <summary>
        /// Rows added through SaveCustomField. They are kept apart from the template rows, so
        /// PrimaryPasswordField never looks at them.
        /// </summary>
        private readonly BindableCollection<OnboardingTemplateFieldRow> _userCustomFields = new BindableCollection<OnboardingTemplateFieldRow>();

        public VaultUnlockOnboardingCreateItemViewModel()
        {
            EnsureSignedInIdentity();
        }

        public string Title => "Time to set up your first\npassword!";
        public string Subtitle => "You're almost done! Just provide a few more details to see your first password in the vault";
        public string TitleLabel => "Title(required)";
        public string AddImageLabel => "Add icons/Image";
        /// <summary>
        /// With the name "Login" this yields "Login Details". Only a blank or whitespace name falls
        /// back to plain "Details".
        /// </summary>
        public string DynamicDetailsTitle => string.IsNullOrWhiteSpace(_selectedTemplateName) ? "Details" : _selectedTemplateName + " Details";
        public string OthersTitle => "Others";
        public string CustomFieldsLabel => "Custom Fields";
        public string AddFieldButtonText => "Add Field";

        public string TitleValue
        {
            get => _titleValue;
            set
            {
                // Null is stored as an empty string, so the glyph fallback and Substring below can
                // rely on a non-null value.
                _titleValue = value ?? string.Empty;
                NotifyOfPropertyChange(() => TitleValue);
                // When there is no icon, the glyph may come from the title's first letter, so a
                // title change has to refresh the glyph binding too.
                if (!HasSelectedTemplateIcon)
                {
                    NotifyOfPropertyChange(() => SelectedTemplateGlyph);
                }
            }
        }

        public string SelectedTemplateIconUrl
        {
            get => _selectedTemplateIconUrl;
            private set
            {
                _selectedTemplateIconUrl = value ?? string.Empty;
                NotifyOfPropertyChange(() => SelectedTemplateIconUrl);
                // HasSelectedTemplateIcon is derived from this URL and has no setter of its own,
                // so it is announced here.
                NotifyOfPropertyChange(() => HasSelectedTemplateIcon);
            }
        }

        public bool HasSelectedTemplateIcon => !string.IsNullOrWhiteSpace(_selectedTemplateIconUrl);

        public string SelectedTemplateGlyph
        {
            get
            {
                // Glyph priority: the template's fallback glyph first, then the uppercased first
                // character of the title, then "+". For example, a blank glyph with the title
                // "github" gives "G".
                if (!string.IsNullOrWhiteSpace(_selectedTemplateGlyph))
                {
                    return _selectedTemplateGlyph;
                }

                if (!string.IsNullOrWhiteSpace(_titleValue))
                {
                    return _titleValue.Substring(0, 1).ToUpperInvariant();
                }

                return "+";
            }
        }

        public BindableCollection<OnboardingTemplateFieldRow> DynamicFields => _dynamicFields;
        public BindableCollection<OnboardingTemplateFieldRow> UserCustomFields => _userCustomFields;
        public bool HasDynamicFields => _dynamicFields.Count > 0;
        public bool HasSelectedAttachmentImage => !string.IsNullOrWhiteSpace(_selectedAttachmentImagePath);
        public string SelectedAttachmentImagePath => _selectedAttachmentImagePath;

        public VaultUnlockTemplateTileViewModel SelectedTemplate
        {
            get => _selectedTemplate;
            private set
            {
                _selectedTemplate = value;
                NotifyOfPropertyChange(() => SelectedTemplate);
            }
        }

        public string SelectedAttachmentImageName => HasSelectedAttachmentImage
            ? Path.GetFileName(_selectedAttachmentImagePath)
            : string.Empty;

        public string SelectedAttachmentImageMeta
        {
            get
            {
                // The file may have been deleted after it was picked, so its existence is checked
                // again on every read rather than trusting the stored path.
                if (!HasSelectedAttachmentImage || !File.Exists(_selectedAttachmentImagePath))
                {
                    return string.Empty;
                }

                try
                {
                    FileInfo info = new FileInfo(_selectedAttachmentImagePath);
                    // For example, 1536 bytes show as "1.5 KB" and 3145728 bytes as "3 MB".
                    return FormatFileSize(info.Length);
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// A new list is built on every read. These display names are mapped to internal field
        /// types by NormalizeCustomFieldType and to icons by ResolveCustomFieldIcon.
        /// </summary>
        public List<string> AvailableFieldTypes => new List<string>
        {
            "Text",
            "Password",
            "URL",
            "Email",
            "Phone",
            "Date",
            "Note"
        };

        public string NewCustomFieldType
        {
            get => _newCustomFieldType;
            set
            {
                _newCustomFieldType = value ?? string.Empty;
                NotifyOfPropertyChange(() => NewCustomFieldType);
            }
        }

        public string NewCustomFieldName
        {
            get => _newCustomFieldName;
            set
            {
                _newCustomFieldName = value ?? string.Empty;
                NotifyOfPropertyChange(() => NewCustomFieldName);
            }
        }

        /// <summary>
        /// Criteria are shown only when a template row is a password field. Custom password fields
        /// added by the user do not count.
        /// </summary>
        public bool ShowPasswordCriteria => PrimaryPasswordField != null;

        public IReadOnlyList<PasswordCriteriaItem> PasswordCriteria
        {
            get
            {
                // The array is rebuilt on every read, so the view only sees changes when
                // PasswordCriteria is re-notified by DynamicField_PropertyChanged or
                // NotifyDynamicFieldStateChanged.
                string password = PrimaryPasswordField != null ? PrimaryPasswordField.Value : string.Empty;
                return new[]
                {
                    new PasswordCriteriaItem(
                        "Password contains: (Aa3#)",
                        HasStrongPasswordPattern(password)),
                    new PasswordCriteriaItem(
                        "9 or more characters",
                        !string.IsNullOrWhiteSpace(password) && password.Length >= 9)
                };
            }
        }

        /// <summary>
        /// Order matters here. The icon URL is set before TitleValue because the TitleValue setter
        /// decides from HasSelectedTemplateIcon whether to refresh the glyph. The fields are
        /// rebuilt last, so BuildInitialValue sees the new selection. A blank-template choice
        /// clears the icon and title and takes its heading from the item type or category name.
        /// </summary>
        public void ApplyTemplateSelection(VaultUnlockTemplateTileViewModel selectedTemplate)
        {
            EnsureSignedInIdentity();
            SelectedTemplate = selectedTemplate;
            bool isBlankTemplate = selectedTemplate != null && selectedTemplate.IsBlankTemplateChoice;
            // A non-blank tile prefers the template's own IconPath over the tile's IconUrl. Null
            // and blank selections both leave no icon, so the glyph is shown instead.
            SelectedTemplateIconUrl = isBlankTemplate
                ? string.Empty
                : selectedTemplate != null
                    ? (!string.IsNullOrWhiteSpace(selectedTemplate.Template?.IconPath)
                        ? selectedTemplate.Template.IconPath
                        : selectedTemplate.IconUrl)
                    : string.Empty;
            // The backing field is written directly because SelectedTemplateGlyph has no setter,
            // so the change notification has to be raised by hand.
            _selectedTemplateGlyph = selectedTemplate != null ? selectedTemplate.FallbackGlyph : "+";
            NotifyOfPropertyChange(() => SelectedTemplateGlyph);
            TitleValue = selectedTemplate != null && !isBlankTemplate ? (selectedTemplate.Title ?? string.Empty) : string.Empty;
            // For a blank tile with an empty VaultItemTypeName and the CategoryName "Login", the
            // heading becomes "Login Details". A null tile gives "Item Details".
            _selectedTemplateName = selectedTemplate != null
                ? (!isBlankTemplate
                    ? (selectedTemplate.Title ?? "Item")
                    : string.IsNullOrWhiteSpace(selectedTemplate.VaultItemTypeName)
                        ? selectedTemplate.CategoryName ?? "Item"
                        : selectedTemplate.VaultItemTypeName)
                : "Item";
            NotifyOfPropertyChange(() => DynamicDetailsTitle);
            // A null tile passes a null template, which produces no rows but still raises the
            // field-state notifications so the view clears the old rows.
            BuildTemplateFields(selectedTemplate != null ? selectedTemplate.Template : null);
        }

        public void TogglePasswordVisibility()
        {
            // Only the first password row among the template rows is toggled, which is the same
            // row the criteria are computed from.
            OnboardingTemplateFieldRow passwordField = PrimaryPasswordField;
            if (passwordField != null)
            {
                passwordField.IsPasswordVisible = !passwordField.IsPasswordVisible;
            }
        }

        public void ChooseAttachmentImage()
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Choose image",
                Filter = "Image files|*.tif;*.tiff;*.jfif;*.pjp;*.pjpeg;*.apng;*.xbm;*.jxl;*.jpe;*.jpeg;*.heif;*.ico;*.webp;*.svgz;*.jpg;*.heic;*.gif;*.svg;*.png;*.bmp;*.avif|All files|*.*",
                CheckFileExists = true,
                Multiselect = false
            };

            // ShowDialog returns a nullable bool, so comparing it with true treats both a cancel
            // and a null result as no selection.
            if (dialog.ShowDialog() == true)
            {
                SetAttachmentImage(dialog.FileName);
            }
        }

        public void RemoveAttachmentImage()
        {
            _selectedAttachmentImagePath = string.Empty;
            NotifyAttachmentImageChanged();
        }

        public void SaveCustomField()
        {
            // A blank name adds nothing and leaves the pending type and name inputs as they are.
            if (string.IsNullOrWhiteSpace(NewCustomFieldName))
            {
                return;
            }

            // An unpicked type counts as "Text". As a result, BuildCustomFieldPlaceholder always
            // receives a non-blank type from here and never uses the label branch.
            string resolvedType = string.IsNullOrWhiteSpace(NewCustomFieldType) ? "Text" : NewCustomFieldType;
            string trimmedName = NewCustomFieldName.Trim();
            OnboardingTemplateFieldRow field = new OnboardingTemplateFieldRow
            {
                Name = trimmedName.ToLowerInvariant().Replace(' ', '_'),
                Label = trimmedName,
                Placeholder = BuildCustomFieldPlaceholder(resolvedType, trimmedName),
                FieldType = NormalizeCustomFieldType(resolvedType),
                IconKind = ResolveCustomFieldIcon(resolvedType),
                HasIcon = true
            };

            // The subscription lets edits to a custom row re-raise the criteria properties, just
            // as edits to template rows do.
            field.PropertyChanged += DynamicField_PropertyChanged;
            _userCustomFields.Add(field);
            NotifyOfPropertyChange(() => UserCustomFields);
            // The inputs are cleared only after a successful add, ready for the next field.
            NewCustomFieldType = string.Empty;
            NewCustomFieldName = string.Empty;
        }

        /// <summary>
        /// Closes any open generator panel and hides revealed passwords on every row in both
        /// collections. It leaves the entered values, the title and the attachment untouched.
        /// </summary>
        public void ResetTransientUiState()
        {
            NewCustomFieldType = string.Empty;
            NewCustomFieldName = string.Empty;

            foreach (OnboardingTemplateFieldRow field in _dynamicFields)
            {
                if (field == null)
                {
                    continue;
                }

                field.IsGeneratorOpen = false;
                field.IsPasswordVisible = false;
            }

            foreach (OnboardingTemplateFieldRow field in _userCustomFields)
            {
                if (field == null)
                {
                    continue;
                }

                field.IsGeneratorOpen = false;
                field.IsPasswordVisible = false;
            }
        }


        private void BuildTemplateFields(VaultTemplate template)
        {
            // Old rows are unsubscribed before the clear, so rows removed from the collection no
            // longer raise criteria notifications on this view model.
            foreach (OnboardingTemplateFieldRow field in _dynamicFields)
            {
                field.PropertyChanged -= DynamicField_PropertyChanged;
            }

            _dynamicFields.Clear();

            List<VaultItemTypeField> fieldDefinitions = ResolveTemplateFields(template);
            // The notifications still go out when there are no definitions, so HasDynamicFields
            // and the criteria update after the previous rows are dropped.
            if (fieldDefinitions.Count == 0)
            {
                NotifyDynamicFieldStateChanged();
                return;
            }

            // Hidden fields and title-like fields are filtered out here, so a template can produce
            // zero rows even when its definition list is not empty.
            foreach (VaultItemTypeField field in fieldDefinitions.Where(ShouldRenderTemplateField))
            {
                OnboardingTemplateFieldRow row = BuildFieldRow(field, template);
                row.PropertyChanged += DynamicField_PropertyChanged;
                _dynamicFields.Add(row);
            }

            NotifyDynamicFieldStateChanged();
        }

        /// <summary>
        /// Only changes to a row's value, selected option or password visibility re-raise the
        /// criteria properties. Other row property changes are ignored.
        /// </summary>
        private void DynamicField_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is OnboardingTemplateFieldRow field))
            {
                return;
            }

            if (e.PropertyName == "Value" ||
                e.PropertyName == "SelectedOption" ||
                e.PropertyName == "IsPasswordVisible")
            {
                NotifyOfPropertyChange(() => PasswordCriteria);
                NotifyOfPropertyChange(() => ShowPasswordCriteria);
            }
        }

        private void NotifyDynamicFieldStateChanged()
        {
            // UserCustomFields is included, so one call refreshes both collections' bindings along
            // with the derived flags.
            NotifyOfPropertyChange(() => DynamicFields);
            NotifyOfPropertyChange(() => HasDynamicFields);
            NotifyOfPropertyChange(() => UserCustomFields);
            NotifyOfPropertyChange(() => ShowPasswordCriteria);
            NotifyOfPropertyChange(() => PasswordCriteria);
        }

        private OnboardingTemplateFieldRow BuildFieldRow(VaultItemTypeField field, VaultTemplate template)
        {
            OnboardingTemplateFieldRow row = new OnboardingTemplateFieldRow
            {
                Name = field.Name ?? string.Empty,
                Label = ResolveFieldLabel(field),
                Placeholder = field.Placeholder ?? string.Empty,
                HelpText = field.HelpText ?? string.Empty,
                FieldType = ResolveFieldType(field),
                IsRequired = IsTruthy(field.IsRequired),
                IconKind = ResolveFieldIcon(field),
                HasIcon = ResolveFieldIcon(field).HasValue
            };

            // The value is set after the initializer because BuildInitialValue needs the already
            // resolved name and field type. Options are loaded only for rows whose IsSelect is
            // true.
            row.Value = BuildInitialValue(row.Name, row.FieldType, template);
            if (row.IsSelect)
            {
                row.SetOptions(ParseOptions(field));
            }

            return row;
        }

        private static List<VaultItemTypeField> ResolveTemplateFields(VaultTemplate template)
        {
            // A template's own non-empty field list wins. Otherwise the list from its item type is
            // used, even when that list is empty. If neither exists, a new empty list is returned.
            if (template != null && template.Fields != null && template.Fields.Count > 0)
            {
                return template.Fields;
            }

            if (template != null && template.VaultItemType != null && template.VaultItemType.Fields != null)
            {
                return template.VaultItemType.Fields;
            }

            return new List<VaultItemTypeField>();
        }

        private static bool ShouldRenderTemplateField(VaultItemTypeField field)
        {
            if (field == null)
            {
                return false;
            }

            if (IsTruthy(field.Hidden))
            {
                return false;
            }

            // Names such as "title", "site_name", "website_name" and "label", compared trimmed and
            // case-insensitively, are not given rows. The title is entered through TitleValue
            // instead.
            string normalizedName = (field.Name ?? string.Empty).Trim().ToLowerInvariant();
            return normalizedName != "title" &&
                   normalizedName != "site_name" &&
                   normalizedName != "website_name" &&
                   normalizedName != "label";
        }

        private string BuildInitialValue(string fieldName, string fieldType, VaultTemplate template)
        {
            string normalizedName = (fieldName ?? string.Empty).Trim().ToLowerInvariant();
            // BuildTemplateFields only reaches this with a template that has fields, so TitleValue
            // is only used when some other caller passes a null template.
            string templateName = template != null ? template.Name : TitleValue;
            string signedInUsername = (Settings.Default.Username ?? string.Empty).Trim();

            // These are substring checks on the lowercased name, so "user_email" and "login_id"
            // are both prefilled with the signed-in username from the settings.
            if (normalizedName.IndexOf("email", StringComparison.Ordinal) >= 0 ||
                normalizedName.IndexOf("username", StringComparison.Ordinal) >= 0 ||
                normalizedName.IndexOf("login", StringComparison.Ordinal) >= 0)
            {
                return signedInUsername;
            }

            // Website-like fields get an address built from the template name. For example, the
            // template "My Bank" gives "mybank.com".
            if (normalizedName.IndexOf("website", StringComparison.Ordinal) >= 0 ||
                normalizedName.IndexOf("url", StringComparison.Ordinal) >= 0 ||
                normalizedName.IndexOf("domain", StringComparison.Ordinal) >= 0)
            {
                return BuildWebsiteAddress(templateName);
            }

            if (string.Equals(fieldType, "textarea", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            return string.Empty;
        }

        private static string ResolveFieldLabel(VaultItemTypeField field)
        {
            if (!string.IsNullOrWhiteSpace(field.Label))
            {
                return field.Label;
            }

            if (!string.IsNullOrWhiteSpace(field.Name))
            {
                // Underscores become spaces and runs of whitespace collapse to one, so
                // "card__number" is shown as "card number". No capitalisation is applied.
                string normalized = field.Name.Replace("_", " ").Trim();
                return System.Text.RegularExpressions.Regex.Replace(normalized, "\\s+", " ");
            }

            return "Field";
        }

        private static string ResolveFieldType(VaultItemTypeField field)
        {
            // Types are trimmed and lowercased. An empty type becomes "text", and "longtext" is
            // renamed to "textarea", while other types pass through unchanged.
            string normalizedType = (field?.Type ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(normalizedType))
            {
                normalizedType = "text";
            }

            if (normalizedType == "longtext")
            {
                return "textarea";
            }

            return normalizedType;
        }

        private static PackIconLucideKind? ResolveFieldIcon(VaultItemTypeField field)
        {
            // An icon name from the definition takes priority. It is round-tripped through the
            // enum by name before it is used.
            PackIconLucideKind? iconName = VaultItemTypeDisplay.ResolveIconName(field?.Icon);
            if (iconName.HasValue &&
                Enum.TryParse(iconName.Value.ToString(), ignoreCase: true, out PackIconLucideKind iconKind))
            {
                return iconKind;
            }

            // Name, label and type are joined with "|" separators, so a keyword cannot match
            // across two parts. For example, "phone_number|phone|tel" matches only the phone
            // check.
            string normalizedName = ((field?.Name ?? string.Empty) + "|" + (field?.Label ?? string.Empty) + "|" + (field?.Type ?? string.Empty)).ToLowerInvariant();
            // The checks run in order and the first match wins, so a label such as "Email
            // reminder" gets Mail rather than Calendar.
            if (normalizedName.IndexOf("email", StringComparison.Ordinal) >= 0 ||
                normalizedName.IndexOf("username", StringComparison.Ordinal) >= 0 ||
                normalizedName.IndexOf("login", StringComparison.Ordinal) >= 0)
            {
                return PackIconLucideKind.Mail;
            }

            if (normalizedName.IndexOf("password", StringComparison.Ordinal) >= 0 ||
                normalizedName.IndexOf("passcode", StringComparison.Ordinal) >= 0 ||
                normalizedName.IndexOf("pin", StringComparison.Ordinal) >= 0)
            {
                return PackIconLucideKind.LockKeyhole;
            }

            if (normalizedName.IndexOf("website", StringComparison.Ordinal) >= 0 ||
                normalizedName.IndexOf("url", StringComparison.Ordinal) >= 0 ||
                normalizedName.IndexOf("domain", StringComparison.Ordinal) >= 0)
            {
                return PackIconLucideKind.Globe;
            }

            if (normalizedName.IndexOf("note", StringComparison.Ordinal) >= 0 ||
                normalizedName.IndexOf("memo", StringComparison.Ordinal) >= 0 ||
                normalizedName.IndexOf("description", StringComparison.Ordinal) >= 0)
            {
                return PackIconLucideKind.NotebookPen;
            }

            if (normalizedName.IndexOf("date", StringComparison.Ordinal) >= 0 ||
                normalizedName.IndexOf("reminder", StringComparison.Ordinal) >= 0)
            {
                return PackIconLucideKind.Calendar;
            }

            if (normalizedName.IndexOf("phone", StringComparison.Ordinal) >= 0)
            {
                return PackIconLucideKind.Phone;
            }

            return PackIconLucideKind.CircleDot;
        }

        private static List<OnboardingTemplateSelectOption> ParseOptions(VaultItemTypeField field)
        {
            string rawOptionsString;
            List<OnboardingTemplateSelectOption> options = new List<OnboardingTemplateSelectOption>();
            if (field == null)
            {
                return options;
            }

            string optionLabelField = string.IsNullOrWhiteSpace(field.OptionLabelField) ? "label" : field.OptionLabelField;
            string optionValueField = string.IsNullOrWhiteSpace(field.OptionValueField) ? "value" : field.OptionValueField;
            // Options may arrive as a JArray, as a JSON string, or as a plain .NET enumerable.
            // Options is used first and FieldOptions only when Options is null.
            object rawOptions = field.Options ?? field.FieldOptions;
            if (rawOptions == null)
            {
                return options;
            }

            JArray jArray = rawOptions as JArray;
            if (jArray == null &&
                (rawOptionsString = (rawOptions as string)) != null &&
                !string.IsNullOrWhiteSpace(rawOptionsString))
            {
                try
                {
                    // A string that is not valid JSON leaves jArray null. The code then falls
                    // through to the enumerable branch, where a string is enumerated as individual
                    // characters.
                    jArray = JArray.Parse(rawOptionsString);
                }
                catch
                {
                }
            }

            if (jArray != null)
            {
                foreach (JToken token in jArray)
                {
                    if (token == null)
                    {
                        continue;
                    }

                    // A string token such as "Visa" becomes an option whose label and value are
                    // both "Visa".
                    if (token.Type == JTokenType.String)
                    {
                        string tokenValue = token.ToString();
                        options.Add(new OnboardingTemplateSelectOption(tokenValue, tokenValue));
                        continue;
                    }

                    if (token.Type == JTokenType.Object)
                    {
                        JObject jObject = (JObject)token;
                        // The label is looked up under the configured key, then "label", then
                        // "name", and finally the object's JSON text. The value falls back to the
                        // label, so {"name":"Amex"} gives Amex/Amex.
                        string label = (string)jObject[optionLabelField] ?? (string)jObject["label"] ?? (string)jObject["name"] ?? token.ToString();
                        string value = (string)jObject[optionValueField] ?? (string)jObject["value"] ?? label;
                        options.Add(new OnboardingTemplateSelectOption(label, value));
                    }
                }

                return options;
            }

            IEnumerable enumerableOptions = rawOptions as IEnumerable;
            if (enumerableOptions == null)
            {
                return options;
            }

            foreach (object item in enumerableOptions)
            {
                if (item == null)
                {
                    continue;
                }

                string plainString = item as string;
                if (plainString != null)
                {
                    options.Add(new OnboardingTemplateSelectOption(plainString, plainString));
                    continue;
                }

                // Dictionary items use the same key fallbacks as JSON objects, but items with a
                // blank label are skipped rather than falling back to the item's text.
                if (item is Dictionary<string, object> dictionary)
                {
                    if (!dictionary.TryGetValue(optionLabelField, out object label))
                    {
                        dictionary.TryGetValue("label", out label);
                    }

                    if (label == null)
                    {
                        dictionary.TryGetValue("name", out label);
                    }

                    if (!dictionary.TryGetValue(optionValueField, out object value))
                    {
                        dictionary.TryGetValue("value", out value);
                    }

                    if (value == null)
                    {
                        value = label;
                    }

                    string labelText = label != null ? label.ToString() : string.Empty;
                    string valueText = value != null ? value.ToString() : labelText;
                    if (!string.IsNullOrWhiteSpace(labelText))
                    {
                        options.Add(new OnboardingTemplateSelectOption(labelText, valueText));
                    }

                    continue;
                }

                // Any other item is used through its ToString text, and blank text is dropped.
                string text = item.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    options.Add(new OnboardingTemplateSelectOption(text, text));
                }
            }

            return options;
        }

        private static bool IsTruthy(string value)
        {
            // Trimmed and compared case-insensitively, so " Yes " and "TRUE" count as true, while
            // "0", "no" and null count as false.
            string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            return normalized == "1" || normalized == "true" || normalized == "yes";
        }

        private static bool HasStrongPasswordPattern(string value)
        {
            string password = value ?? string.Empty;
            if (string.IsNullOrWhiteSpace(password))
            {
                return false;
            }

            bool hasUpper = password.Any(char.IsUpper);
            bool hasLower = password.Any(char.IsLower);
            bool hasDigit = password.Any(char.IsDigit);
            // Any character that is not a letter or digit counts as a symbol, including a space.
            // For example, "abcD1234" fails only this check.
            bool hasSymbol = password.Any(ch => !char.IsLetterOrDigit(ch));
            return hasUpper && hasLower && hasDigit && hasSymbol;
        }

        private string BuildWebsiteAddress(string templateName)
        {
            // Whitespace is removed first, then everything except a to z, digits and hyphens. For
            // example, "Café & Co" becomes "cafco.com". A name that strips down to nothing gives
            // an empty address.
            string slug = (templateName ?? string.Empty).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(slug))
            {
                return string.Empty;
            }

            slug = System.Text.RegularExpressions.Regex.Replace(slug, "\\s+", string.Empty);
            slug = System.Text.RegularExpressions.Regex.Replace(slug, "[^a-z0-9\\-]", string.Empty);
            if (string.IsNullOrWhiteSpace(slug))
            {
                return string.Empty;
            }

            return slug + ".com";
        }

        private void EnsureSignedInIdentity()
        {
            // Only normalizes a null or whitespace title to an empty string through the setter,
            // which also raises the title notification.
            if (string.IsNullOrWhiteSpace(TitleValue))
            {
                TitleValue = string.Empty;
            }
        }

        private void SetAttachmentImage(string path)
        {
            // A blank or missing path leaves any previously chosen image in place.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            _selectedAttachmentImagePath = path;
            NotifyAttachmentImageChanged();
        }

        private void NotifyAttachmentImageChanged()
        {
            NotifyOfPropertyChange(() => HasSelectedAttachmentImage);
            NotifyOfPropertyChange(() => SelectedAttachmentImageName);
            NotifyOfPropertyChange(() => SelectedAttachmentImageMeta);
        }

        private static string NormalizeCustomFieldType(string fieldType)
        {
            string normalized = (fieldType ?? string.Empty).Trim().ToLowerInvariant();
            switch (normalized)
            {
                case "password":
                    return "password";
                case "url":
                case "email":
                case "phone":
                    return "text";
                case "number":
                    return "number";
                case "date":
                    return "date";
                case "note":
                    return "textarea";
                default:
                    return "text";
            }
        }

        private static PackIconLucideKind ResolveCustomFieldIcon(string fieldType)
        {
            string normalized = (fieldType ?? string.Empty).Trim().ToLowerInvariant();
            // Matching is case-insensitive, so "URL" from AvailableFieldTypes gives Globe. Unknown
            // types get CircleDot.
            switch (normalized)
            {
                case "password":
                    return PackIconLucideKind.LockKeyhole;
                case "url":
                    return PackIconLucideKind.Globe;
                case "email":
                    return PackIconLucideKind.Mail;
                case "phone":
                    return PackIconLucideKind.Phone;
                case "number":
                    return PackIconLucideKind.Hash;
                case "date":
                    return PackIconLucideKind.Calendar;
                case "note":
                    return PackIconLucideKind.NotebookPen;
                default:
                    return PackIconLucideKind.CircleDot;
            }
        }

        private static string BuildCustomFieldPlaceholder(string fieldType, string fieldLabel)
        {
            string typeText = (fieldType ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(typeText))
            {
                // The type wins over the label, so the type "Email" gives "Enter your email"
                // whatever the field is called.
                return "Enter your " + typeText.ToLowerInvariant();
            }

            if (!string.IsNullOrWhiteSpace(fieldLabel))
            {
                return "Enter your " + fieldLabel.Trim().ToLowerInvariant();
            }

            return "Enter your text";
        }

        private static string FormatFileSize(long bytes)
        {
            // Values are divided as doubles and shown with up to two decimals. Anything under 1024
            // is shown as whole bytes, for example "512 B".
            if (bytes >= 1024 * 1024)
            {
                return string.Format("{0:0.##} MB", bytes / 1024d / 1024d);
            }

            if (bytes >= 1024)
            {
                return string.Format("{0:0.##} KB", bytes / 1024d);
            }

            return bytes.ToString() + " B";
        }

        /// <summary>
        /// Looks only at template rows and returns the first password row, or null when there is
        /// none, which hides the criteria.
        /// </summary>
        private OnboardingTemplateFieldRow PrimaryPasswordField => _dynamicFields.FirstOrDefault(field => field != null && field.IsPassword);

        /// <summary>
        /// Immutable pair of a criterion's display text and whether the current password meets it,
        /// rebuilt on every PasswordCriteria read.
        /// </summary>
        public sealed class PasswordCriteriaItem
        {
            public PasswordCriteriaItem(string text, bool isSatisfied)
            {
                Text = text;
                IsSatisfied = isSatisfied;
            }

            public string Text { get; }
            public bool IsSatisfied { get; }
        }
    }
}
