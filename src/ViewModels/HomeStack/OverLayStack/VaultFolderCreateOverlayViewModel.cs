/*
 * One overlay serves two modes, chosen by constructor. The two-argument constructor creates a
 * folder; the longer one renames an existing folder and keeps its other attributes, filling blank
 * ones with defaults, for the update request. Name entry has two stages: DraftFolderName holds
 * typed text while IsEditingFolderName is set, and CommitFolderName copies it into FolderName.
 * SaveFolders commits any pending draft and calls the create or update API. On success it has the
 * vault view model refresh its folders, then closes; on failure it sets ErrorMessage and stays
 * open. IsSaving blocks a second save and Cancel while a request runs.
 */
using Caliburn.Micro;
using Obdavex.ApiManager;
using System;

namespace Obdavex.ViewModels.HomeStack.OverLayStack
{
    public class VaultFolderCreateOverlayViewModel : Screen
    {
        private readonly HomeViewModel _homeViewModel;
        private readonly PasswordVaultViewModel _vault;
        /// <summary>
        /// Set only by the rename constructor; a rename with a blank value stops with an error
        /// before any request.
        /// </summary>
        private readonly string _folderUuid;
        private readonly string _folderIcon;
        private readonly string _folderColor;
        private readonly int? _folderSortOrder;
        private readonly string _parentFolderId;
        private readonly string _folderStatus;
        /// <summary>
        /// Fixed at construction and true only for the rename constructor.
        /// </summary>
        private readonly bool _isRenameMode;
        private bool _isEditingFolderName;
        private bool _isSaving;
        /// <summary>
        /// Create mode starts with this name and not editing, so saving without typing creates a
        /// folder named "New Folder".
        /// </summary>
        private string _folderName = "New Folder";
        private string _draftFolderName = string.Empty;
        private string _errorMessage = string.Empty;

        public VaultFolderCreateOverlayViewModel(HomeViewModel homeViewModel, PasswordVaultViewModel vault)
        {
            _homeViewModel = homeViewModel;
            _vault = vault;
        }

        public VaultFolderCreateOverlayViewModel(
            HomeViewModel homeViewModel,
            PasswordVaultViewModel vault,
            string folderUuid,
            string folderName,
            string folderIcon,
            string folderColor,
            int? folderSortOrder,
            string parentFolderId,
            string folderStatus)
        {
            _homeViewModel = homeViewModel;
            _vault = vault;
            _folderUuid = folderUuid;
            // Blank icon, color or status are replaced with defaults, so the update request never
            // sends blanks for them.
            _folderIcon = !string.IsNullOrWhiteSpace(folderIcon) ? folderIcon : "folder-open";
            _folderColor = !string.IsNullOrWhiteSpace(folderColor) ? folderColor : "#202020";
            _folderSortOrder = folderSortOrder;
            _parentFolderId = parentFolderId;
            _folderStatus = !string.IsNullOrWhiteSpace(folderStatus) ? folderStatus : "active";
            _isRenameMode = true;
            // Rename mode opens already editing, with the draft filled in from the current name.
            _isEditingFolderName = true;
            _folderName = string.IsNullOrWhiteSpace(folderName) ? "New Folder" : folderName.Trim();
            _draftFolderName = _folderName;
        }

        public bool IsRenameMode => _isRenameMode;

        public bool IsCreateMode => !IsRenameMode;

        public string OverlayTitle => IsRenameMode ? "Rename Folder" : "Create a folder";

        public string NameLabel => "Folder name";

        public bool IsEditingFolderName
        {
            get => _isEditingFolderName;
            set
            {
                _isEditingFolderName = value;
                NotifyOfPropertyChange(() => IsEditingFolderName);
                NotifyOfPropertyChange(() => CanSaveFolders);
            }
        }

        public bool IsSaving
        {
            get => _isSaving;
            set
            {
                _isSaving = value;
                NotifyOfPropertyChange(() => IsSaving);
                NotifyOfPropertyChange(() => CanSaveFolders);
            }
        }

        public string FolderName
        {
            get => _folderName;
            set
            {
                // Blank input becomes "New Folder" and other input is trimmed, so FolderName is
                // never empty.
                _folderName = string.IsNullOrWhiteSpace(value) ? "New Folder" : value.Trim();
                NotifyOfPropertyChange(() => FolderName);
            }
        }

        public string DraftFolderName
        {
            get => _draftFolderName;
            set
            {
                _draftFolderName = value;
                NotifyOfPropertyChange(() => DraftFolderName);
                NotifyOfPropertyChange(() => CanSaveFolders);
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                NotifyOfPropertyChange(() => ErrorMessage);
                NotifyOfPropertyChange(() => HasErrorMessage);
            }
        }

        public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

        /// <summary>
        /// In rename mode the text checked is the draft while editing, otherwise FolderName. In
        /// create mode saving is allowed when not editing, since FolderName always has a value, or
        /// when the draft is non-blank. IsSaving disables both modes.
        /// </summary>
        public bool CanSaveFolders
        {
            get
            {
                if (IsRenameMode)
                {
                    var rawName = IsEditingFolderName ? DraftFolderName : FolderName;
                    return !IsSaving && !string.IsNullOrWhiteSpace((rawName ?? string.Empty).Trim());
                }

                return !IsSaving && (!IsEditingFolderName || !string.IsNullOrWhiteSpace((DraftFolderName ?? string.Empty).Trim()));
            }
        }

        public void StartFolderEntry()
        {
            if (IsSaving)
                return;

            ErrorMessage = string.Empty;
            // Rename mode restarts from the current name; create mode starts from an empty draft.
            DraftFolderName = IsRenameMode ? FolderName : string.Empty;
            IsEditingFolderName = true;
        }

        /// <summary>
        /// A blank draft keeps the current name in rename mode and gives "New Folder" in create
        /// mode. Create mode then leaves editing, while rename mode stays in editing with the draft
        /// reset to the committed name.
        /// </summary>
        public void CommitFolderName()
        {
            // In create mode there is nothing to commit unless editing.
            if (IsSaving || (!IsRenameMode && !IsEditingFolderName))
                return;

            var folderName = (DraftFolderName ?? string.Empty).Trim();
            FolderName = string.IsNullOrWhiteSpace(folderName) ? (IsRenameMode ? FolderName : "New Folder") : folderName;
            if (IsRenameMode)
            {
                DraftFolderName = FolderName;
            }
            else
            {
                DraftFolderName = string.Empty;
                IsEditingFolderName = false;
            }
        }

        public async void SaveFolders()
        {
            if (IsSaving)
                return;

            ErrorMessage = string.Empty;

            // The blank check must come before CommitFolderName, because commit would quietly swap
            // a blank draft for a fallback name.
            if (IsEditingFolderName)
            {
                var nextName = (DraftFolderName ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(nextName))
                {
                    ErrorMessage = "Enter a folder name first.";
                    return;
                }

                CommitFolderName();
            }

            // Every return inside the try still runs finally, so IsSaving is reset on error exits
            // as well.
            IsSaving = true;
            try
            {
                if (IsRenameMode)
                {
                    if (string.IsNullOrWhiteSpace(_folderUuid))
                    {
                        ErrorMessage = "Unable to rename this folder right now.";
                        return;
                    }

                    // After CommitFolderName in rename mode the draft equals FolderName, so either
                    // source gives the same trimmed name.
                    var renameName = (IsEditingFolderName ? DraftFolderName : FolderName)?.Trim();
                    if (string.IsNullOrWhiteSpace(renameName))
                    {
                        ErrorMessage = "Enter a folder name first.";
                        return;
                    }

                    FolderName = renameName;
                    DraftFolderName = renameName;

                    var renameRequest = new VaultFolderRequest
                    {
                        Name = FolderName,
                        Icon = _folderIcon,
                        Color = _folderColor,
                        SortOrder = _folderSortOrder,
                        ParentFolderId = _parentFolderId,
                        Status = _folderStatus
                    };

                    // The update sends the stored icon, color, sort order, parent and status along
                    // with the new name.
                    var renameResponse = await VaultApiCalls.VaultUpdateFolderAsync(_folderUuid, renameRequest);
                    if (renameResponse == null || !renameResponse.Success)
                    {
                        ErrorMessage = string.IsNullOrWhiteSpace(renameResponse?.Message)
                            ? "Unable to rename this folder right now."
                            : renameResponse.Message;
                        return;
                    }

                    // The refresh runs before the overlay closes, so an exception here keeps the
                    // overlay open with the rename error message.
                    await _vault.RefreshFoldersAfterRenameAsync(_folderUuid, FolderName);
                    _homeViewModel.HideOverlay();
                    return;
                }

                // When the vault view model reports that the folder limit is reached, saving stops
                // before any request is sent.
                if (_vault != null && _vault.TryHandleFolderCreationLimitReached())
                    return;

                var createRequest = new VaultFolderRequest
                {
                    Name = FolderName,
                    Icon = "Folder",
                    Color = "#202020"
                };

                var response = await VaultApiCalls.VaultCreateFolderAsync(createRequest);
                if (response == null || !response.Success)
                {
                    ErrorMessage = string.IsNullOrWhiteSpace(response?.Message)
                        ? "Unable to create folder right now."
                        : response.Message;
                    return;
                }

                // The uuid is read with ?. and may be null if the response has no Data; it is
                // passed on unchanged.
                await _vault.RefreshFoldersAfterCreationAsync(response.Data?.Uuid, FolderName);

                _homeViewModel.HideOverlay();
            }
            catch (Exception)
            {
                // Any exception, from the API call or the refresh, becomes a generic message for
                // the current mode.
                ErrorMessage = IsRenameMode ? "Unable to rename this folder right now." : "Unable to create folder right now.";
            }
            finally
            {
                IsSaving = false;
            }
        }

        /// <summary>
        /// Ignored while a save is in flight.
        /// </summary>
        public void CancelFolderCreation()
        {
            if (IsSaving)
                return;

            _homeViewModel.HideOverlay();
        }
    }
}
