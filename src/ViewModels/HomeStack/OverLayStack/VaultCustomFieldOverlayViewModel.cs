/*
 * Adds a user-defined field to the PasswordVaultViewModel passed in. The view binds
 * NewCustomFieldType to AvailableFieldTypes and NewCustomFieldName to free text. SaveCustomField
 * turns both into a PasswordVaultDynamicFieldRow, hands it to AddUserCustomField and closes the
 * overlay.
 */
using System;
using System.Collections.Generic;
using Caliburn.Micro;
using Obdavex.ApiManager;
using MahApps.Metro.IconPacks;

namespace Obdavex.ViewModels.HomeStack.OverLayStack
{
    public class VaultCustomFieldOverlayViewModel : Screen
    {
        private readonly HomeViewModel _homeViewModel;
        private readonly PasswordVaultViewModel _vault;
        private string _newCustomFieldType;

        public VaultCustomFieldOverlayViewModel(HomeViewModel homeViewModel, PasswordVaultViewModel vault)
        {
            _homeViewModel = homeViewModel;
            _vault = vault;
        }

        /// <summary>
        /// Display names for the type picker; SaveCustomField lowercases the chosen one, so "URL"
        /// is stored as "url".
        /// </summary>
        public List<string> AvailableFieldTypes { get; } = new List<string>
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
                _newCustomFieldType = value;
                NotifyOfPropertyChange(() => NewCustomFieldType);
            }
        }

        private string _newCustomFieldName = string.Empty;
        public string NewCustomFieldName
        {
            get => _newCustomFieldName;
            set
            {
                _newCustomFieldName = value;
                NotifyOfPropertyChange(() => NewCustomFieldName);
            }
        }

        public void CloseOverlay() => _homeViewModel.HideOverlay();

        public void SaveCustomField()
        {
            // A blank name leaves the overlay open and adds nothing.
            if (string.IsNullOrWhiteSpace(NewCustomFieldName))
                return;

            // With no type chosen the field becomes "Text". Only "Password", in any case, makes
            // the field hidden with a lock icon.
            string fieldType = string.IsNullOrWhiteSpace(NewCustomFieldType) ? "Text" : NewCustomFieldType;
            bool isPassword = string.Equals(fieldType, "Password", StringComparison.OrdinalIgnoreCase);
            
            // For example, the name " Account Number " gives Name "account_number" and Label
            // "Account Number". Only spaces become underscores; tabs and other whitespace inside
            // the name are kept.
            var fieldRow = new PasswordVaultDynamicFieldRow
            {
                Name = NewCustomFieldName.Trim().ToLowerInvariant().Replace(' ', '_'),
                Label = NewCustomFieldName.Trim(),
                FieldType = fieldType.ToLowerInvariant(),
                IsHidden = isPassword,
                LucideIcon = isPassword ? PackIconLucideKind.Lock : PackIconLucideKind.CaseSensitive,
                HasLucideIcon = true
            };

            _vault.AddUserCustomField(fieldRow);
            _homeViewModel.HideOverlay();
        }
    }
}
