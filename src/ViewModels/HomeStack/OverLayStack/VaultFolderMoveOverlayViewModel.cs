/*
 * Shows a searchable folder list for moving an item and lets the user create a folder inline. The
 * constructor copies the given folders into _allFolders, and SearchText and every list change
 * rebuild the bound FilteredFolders from it. SelectFolder closes the overlay, then awaits the
 * caller's onConfirm with the chosen uuid. CreateFolder calls the create-folder API and lets the
 * caller react through onFolderCreated. It then reloads the list from folderProvider when one is
 * given, or inserts a local entry, keeping the list sorted by SortOrder then name. IsMoving is the
 * busy flag for both creating and moving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using Obdavex.ApiManager;

namespace Obdavex.ViewModels.HomeStack.OverLayStack
{
    public class VaultFolderMoveOverlayViewModel : PropertyChangedBase
    {
        private readonly HomeViewModel _homeViewModel;
        private readonly Func<string, Task> _onConfirm;
        private readonly Action _onClose;
        private readonly Action _onSelectionStarted;
        /// <summary>
        /// Master list built by ToList, so changes here don't touch the caller's sequence.
        /// </summary>
        private readonly List<FolderDisplay> _allFolders;
        private readonly Func<string, string, Task> _onFolderCreated;
        private readonly Func<IEnumerable<FolderDisplay>> _folderProvider;
        private bool _isMoving;
        private bool _isCreatingFolder;
        /// <summary>
        /// One instance bound to the view and rebuilt in place, so the binding keeps the same
        /// collection.
        /// </summary>
        private readonly BindableCollection<FolderDisplay> _visibleFolders = new BindableCollection<FolderDisplay>();

        public VaultFolderMoveOverlayViewModel(
            HomeViewModel homeViewModel,
            IEnumerable<FolderDisplay> folders,
            Func<string, Task> onConfirm,
            Func<string, string, Task> onFolderCreated = null,
            Func<IEnumerable<FolderDisplay>> folderProvider = null,
            Action onClose = null,
            Action onSelectionStarted = null)
        {
            _homeViewModel = homeViewModel;
            _allFolders = folders?.ToList() ?? new List<FolderDisplay>();
            _onConfirm = onConfirm;
            _onFolderCreated = onFolderCreated;
            _folderProvider = folderProvider;
            _onClose = onClose;
            _onSelectionStarted = onSelectionStarted;
            // Fills the visible list at construction; with an empty search every non-null folder
            // shows.
            RefreshFilteredFolders();
        }

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                NotifyOfPropertyChange(() => SearchText);
                // Each change re-filters, even when the text is unchanged.
                RefreshFilteredFolders();
            }
        }

        public bool IsMoving
        {
            get => _isMoving;
            set
            {
                _isMoving = value;
                NotifyOfPropertyChange(() => IsMoving);
            }
        }

        public bool IsCreatingFolder
        {
            get => _isCreatingFolder;
            set
            {
                _isCreatingFolder = value;
                NotifyOfPropertyChange(() => IsCreatingFolder);
                NotifyOfPropertyChange(() => CanCreateFolder);
            }
        }

        private string _draftFolderName = string.Empty;
        public string DraftFolderName
        {
            get => _draftFolderName;
            set
            {
                _draftFolderName = value ?? string.Empty;
                NotifyOfPropertyChange(() => DraftFolderName);
                NotifyOfPropertyChange(() => CanCreateFolder);
            }
        }

        private string _folderName = "New Folder";
        public string FolderName
        {
            get => _folderName;
            set
            {
                _folderName = string.IsNullOrWhiteSpace(value) ? "New Folder" : value.Trim();
                NotifyOfPropertyChange(() => FolderName);
            }
        }

        private string _errorMessage = string.Empty;
        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value ?? string.Empty;
                NotifyOfPropertyChange(() => ErrorMessage);
                NotifyOfPropertyChange(() => HasErrorMessage);
            }
        }

        public bool HasErrorMessage => !string.IsNullOrWhiteSpace(ErrorMessage);

        /// <summary>
        /// Needs entry mode open, no request running and non-blank trimmed draft text.
        /// </summary>
        public bool CanCreateFolder => !IsMoving && IsCreatingFolder && !string.IsNullOrWhiteSpace((DraftFolderName ?? string.Empty).Trim());

        public BindableCollection<FolderDisplay> FilteredFolders => _visibleFolders;

        public void StartFolderEntry()
        {
            if (IsMoving)
                return;

            ErrorMessage = string.Empty;
            DraftFolderName = string.Empty;
            IsCreatingFolder = true;
        }

        public async void CreateFolder()
        {
            if (!CanCreateFolder)
                return;

            var folderName = (DraftFolderName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(folderName))
            {
                ErrorMessage = "Enter a folder name first.";
                return;
            }

            ErrorMessage = string.Empty;
            IsMoving = true;
            // FolderName holds the name being created and is reset to "New Folder" after success.
            FolderName = folderName;

            try
            {
                var response = await VaultApiCalls.VaultCreateFolderAsync(new VaultFolderRequest
                {
                    Name = folderName,
                    Icon = "Folder",
                    Color = "#202020"
                });

                if (response == null || !response.Success)
                {
                    ErrorMessage = string.IsNullOrWhiteSpace(response?.Message)
                        ? "Unable to create folder right now."
                        : response.Message;
                    return;
                }

                var createdUuid = response.Data?.Uuid;
                // With no callback a completed task is awaited, so the null case needs no branch.
                await (_onFolderCreated?.Invoke(createdUuid, folderName) ?? Task.CompletedTask);

                if (_folderProvider != null)
                {
                    // When a provider is given, its list replaces the local one after creation; a
                    // null result or null entries are dropped.
                    ReplaceFolders(_folderProvider()?.Where(folder => folder != null) ?? Enumerable.Empty<FolderDisplay>());
                }
                else
                {
                    InsertOrReplaceFolder(CreateFolderDisplay(createdUuid, folderName));
                }

                // If the reloaded list lacks the new uuid, a local entry is added so the folder
                // shows at once. In the else path the entry is already present, so nothing is
                // added; a null uuid also matches an existing entry with a null uuid.
                if (!_allFolders.Any(folder => folder != null && string.Equals(folder.Uuid, createdUuid, StringComparison.OrdinalIgnoreCase)))
                {
                    InsertOrReplaceFolder(CreateFolderDisplay(createdUuid, folderName));
                }
                DraftFolderName = string.Empty;
                FolderName = "New Folder";
                IsCreatingFolder = false;
                // The final refresh applies the current search text to the updated list.
                RefreshFilteredFolders();
            }
            catch (Exception)
            {
                ErrorMessage = "Unable to create folder right now.";
            }
            finally
            {
                IsMoving = false;
            }
        }

        /// <summary>
        /// The overlay is hidden and onClose runs before onConfirm is awaited, so the move goes on
        /// after the overlay is gone. A null uuid is sent as "".
        /// </summary>
        public async void SelectFolder(FolderDisplay folder)
        {
            if (folder == null || _onConfirm == null || IsMoving)
                return;

            IsMoving = true;
            _onSelectionStarted?.Invoke();
            _homeViewModel?.HideOverlay();
            _onClose?.Invoke();
            try
            {
                await _onConfirm(folder.Uuid ?? string.Empty);
            }
            catch (Exception)
            {
            }
            finally
            {
                IsMoving = false;
            }
        }

        public void Cancel()
        {
            _homeViewModel?.HideOverlay();
            _onClose?.Invoke();
        }

        private static System.Drawing.Color DrawingColorTranslator(string hex)
        {
            // Blank hex gives RGB 93,102,121, the same color as "#5D6679"; other text is parsed by
            // ColorTranslator.FromHtml.
            return string.IsNullOrWhiteSpace(hex)
                ? System.Drawing.Color.FromArgb(93, 102, 121)
                : System.Drawing.ColorTranslator.FromHtml(hex);
        }

        private void ReplaceFolders(IEnumerable<FolderDisplay> folders)
        {
            _allFolders.Clear();
            // Null entries are dropped. Folders without SortOrder sort after all numbered ones,
            // then by name ignoring case; for example, order 2, null "alpha" and null "Beta" come
            // out in that order.
            _allFolders.AddRange((folders ?? Enumerable.Empty<FolderDisplay>())
                .Where(f => f != null)
                .OrderBy(f => f.SortOrder ?? int.MaxValue)
                .ThenBy(f => f.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase));
            RefreshFilteredFolders();
        }

        private void InsertOrReplaceFolder(FolderDisplay folder)
        {
            if (folder == null)
                return;

            // Matches by uuid ignoring case; an incoming folder with a blank uuid never matches
            // and is appended.
            var existingIndex = _allFolders.FindIndex(f => f != null && !string.IsNullOrWhiteSpace(folder.Uuid) && string.Equals(f.Uuid, folder.Uuid, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
                _allFolders[existingIndex] = folder;
            else
                _allFolders.Add(folder);

            // The same ordering as ReplaceFolders, applied to the whole list after each insert.
            _allFolders.Sort((left, right) =>
            {
                var leftOrder = left?.SortOrder ?? int.MaxValue;
                var rightOrder = right?.SortOrder ?? int.MaxValue;
                var orderCompare = leftOrder.CompareTo(rightOrder);
                if (orderCompare != 0)
                    return orderCompare;

                return StringComparer.OrdinalIgnoreCase.Compare(left != null ? left.Name : string.Empty, right != null ? right.Name : string.Empty);
            });

            RefreshFilteredFolders();
        }

        private static FolderDisplay CreateFolderDisplay(string uuid, string name)
        {
            // Builds a display entry for a newly created folder with the icon name and color the
            // create request sends, plus a Lucide folder icon stroked in #5D6679.
            return new FolderDisplay
            {
                Uuid = uuid,
                Name = name,
                Icon = "Folder",
                Color = "#202020",
                LucideIcon = MahApps.Metro.IconPacks.PackIconLucideKind.Folder,
                IconStroke = DrawingColorTranslator("#5D6679")
            };
        }

        private void RefreshFilteredFolders()
        {
            // An empty or null search shows everything. Otherwise a folder shows when its Name
            // contains the text, ignoring case, e.g. "fin" matches "Finance" and "Refinance".
            var source = string.IsNullOrEmpty(_searchText)
                ? _allFolders
                : _allFolders.Where(f => f != null && (f.Name ?? string.Empty).IndexOf(_searchText, StringComparison.OrdinalIgnoreCase) >= 0).ToList();

            _visibleFolders.Clear();
            _visibleFolders.AddRange(source.Where(folder => folder != null));
            // The collection instance doesn't change, but this notification tells bindings to read
            // it again.
            NotifyOfPropertyChange(() => FilteredFolders);
        }
    }
}
