/*
 * Holds nested helper types that `PasswordVaultViewModel` uses for filters and callbacks. The `im`
 * type keeps one shared instance in `buw`, a large set of static delegate slots and a few
 * predicates: a null filter, a blank-text filter and a check for vault or password subscriptions.
 * The `ir` type carries a view-model reference plus add-type data. Its methods reset the editor
 * into add mode, or refresh dynamic fields only while the add flow it was created for is still
 * current. The `iy` and `iz` types carry an entry id, a refresh counter and activity-log results,
 * and they clear the detail-history loading flag only while the same entry is still shown.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Ink;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.Web;
using System.IO.Compression;
using Caliburn.Micro;
using Newtonsoft.Json;
using Obdavex;
using Obdavex.ApiManager;
using Obdavex.Helpers;
using Obdavex.Interfaces;
using ReactiveUI;
using IOPath = System.IO.Path;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace Obdavex.ViewModels.HomeStack
{
    public partial class PasswordVaultViewModel : Screen, IMainScreenTabItem
    {
        /// <summary>
        /// Serializable holder whose only instance field is the shared `buw` instance. Its static
        /// `Func` fields all start as null here, because the static constructor assigns nothing but
        /// `buw`. Its instance methods read no state, so any instance returns the same results.
        /// </summary>
        [Serializable]
        private sealed class im
        {
            /// <summary>
            /// Created once by the static constructor, so every caller that reads `buw` gets the
            /// same object, never null.
            /// </summary>
            public static readonly im buw;
            /// <summary>
            /// Slots typed by argument and result; the `..., bool&gt;` ones have the shape of a
            /// `Where` or `Any` predicate, and the `..., string&gt;` ones the shape of a key
            /// selector.
            /// </summary>
            public static Func<VaultItemTypeDisplay, bool> bux;
            public static Func<Obdavex.ApiManager.VaultItem, bool> buy;
            public static Func<VaultItemTypeDisplay, bool> buz;
            public static Func<VaultItemTypeDisplay, bool> bva;
            public static Func<VaultItemTypeDisplay, bool> bvb;
            public static Func<VaultItemTypeDisplay, bool> bvc;
            public static Func<Obdavex.ApiManager.VaultItemType, bool> bvd;
            public static Func<Obdavex.ApiManager.VaultItemType, string> bve;
            /// <summary>
            /// Takes a group of item types keyed by string and yields one item type, the shape used
            /// to collapse each key group to a single element.
            /// </summary>
            public static Func<IGrouping<string, Obdavex.ApiManager.VaultItemType>, Obdavex.ApiManager.VaultItemType> bvf;
            public static Func<Obdavex.ApiManager.VaultItemType, int> bvg;
            public static Func<Obdavex.ApiManager.VaultItemType, string> bvh;
            public static Func<Obdavex.ApiManager.VaultItemType, bool> bvi;
            public static Func<Obdavex.ApiManager.VaultItemType, bool> bvj;
            public static Func<Obdavex.ApiManager.VaultFolder, bool> bvk;
            public static Func<Obdavex.ApiManager.VaultFolder, int> bvl;
            public static Func<Obdavex.ApiManager.VaultFolder, string> bvm;
            public static Func<Obdavex.ApiManager.VaultFolder, FolderDisplay> bvn;
            public static Func<FolderDisplay, bool> bvo;
            public static Func<FolderDisplay, string> bvp;
            public static Func<IGrouping<string, FolderDisplay>, FolderDisplay> bvq;
            public static Func<FolderDisplay, int> bvr;
            public static Func<FolderDisplay, string> bvs;
            public static Func<Obdavex.ApiManager.VaultItem, bool> bvt;
            public static Func<Obdavex.ApiManager.VaultItem, bool> bvu;
            public static Func<Obdavex.ApiManager.VaultItem, bool> bvv;
            public static Func<FolderDisplay, bool> bvw;
            public static Func<FolderDisplay, string> bvx;
            public static Func<Obdavex.ApiManager.VaultItem, bool> bvy;
            public static Func<Obdavex.ApiManager.VaultItem, bool> bvz;
            public static Func<Obdavex.ApiManager.VaultFolderShareItem, bool> bwa;
            public static Func<Obdavex.ApiManager.VaultShareItem, bool> bwb;
            public static Func<Obdavex.ApiManager.VaultFolderShareItem, FolderDisplay> bwc;
            public static Func<FolderDisplay, bool> bwd;
            public static Func<FolderDisplay, string> bwe;
            public static Func<IGrouping<string, FolderDisplay>, FolderDisplay> bwf;
            public static Func<FolderDisplay, int> bwg;
            public static Func<FolderDisplay, string> bwh;
            public static Func<FolderDisplay, bool> bwi;
            public static Func<VaultItemTypeDisplay, bool> bwj;
            public static Func<PasswordEntry, bool> bwk;
            public static Func<PasswordEntry, string> bwl;
            public static Func<Obdavex.ApiManager.NewSubscription, bool> bwm;
            public static Func<Obdavex.ApiManager.NewSubscription, bool> bwn;
            public static Func<Obdavex.ApiManager.NewSubscription, bool> bwo;
            public static Func<Obdavex.ApiManager.NewSubscription, bool> bwp;
            public static Func<Obdavex.ApiManager.NewSubscription, bool> bwq;
            public static Func<FolderDisplay, bool> bwr;
            public static Func<PasswordEntry, bool> bws;
            public static Func<PasswordEntry, string> bwt;
            public static Func<IGrouping<string, PasswordEntry>, PasswordEntry> bwu;
            public static Func<VaultItemTypeDisplay, bool> bwv;
            public static Func<PasswordEntry, bool> bww;
            public static Func<VaultItemTypeDisplay, bool> bwx;
            public static Func<VaultItemTypeDisplay, bool> bwy;
            public static Func<PasswordEntry, bool> bwz;
            public static Func<PasswordEntry, string> bxa;
            public static Func<IGrouping<string, PasswordEntry>, PasswordEntry> bxb;
            public static Func<PasswordEntry, int> bxc;
            public static Func<PasswordEntry, string> bxd;
            public static Func<PasswordEntry, bool> bxe;
            public static Func<PasswordEntry, bool> bxf;
            public static Func<PasswordEntry, string> bxg;
            public static Func<string, bool> bxh;
            public static Func<PasswordEntry, bool> bxi;
            public static Func<PasswordEntry, string> bxj;
            public static Func<string, bool> bxk;
            public static Func<PasswordEntry, bool> bxl;
            public static Func<PasswordEntry, string> bxm;
            public static Func<string, bool> bxn;
            public static Func<PasswordEntry, string> bxo;
            public static Func<PasswordEntry, bool> bxp;
            public static Func<Obdavex.ApiManager.VaultItemEncryptedField, bool> bxq;
            /// <summary>
            /// Maps an item's encrypted field wrapper to the encrypted field value type, a
            /// projection shape that also appears in `byc`, `bzj` and `bzu`.
            /// </summary>
            public static Func<Obdavex.ApiManager.VaultItemEncryptedField, Obdavex.ApiManager.VaultEncryptedField> bxr;
            public static Func<List<PasswordEntry>, bool> bxs;
            public static Func<Obdavex.ApiManager.VaultShareItem, bool> bxt;
            public static Func<Task> bxu;
            public static Func<PasswordVaultDetailFieldRow, bool> bxv;
            public static Func<Task> bxw;
            public static Func<Obdavex.ApiManager.VaultItem, bool> bxx;
            public static Func<Obdavex.ApiManager.VaultItem, string> bxy;
            public static Func<string, bool> bxz;
            public static Func<Obdavex.ApiManager.VaultItem, bool> bya;
            public static Func<Obdavex.ApiManager.VaultItemEncryptedField, bool> byb;
            public static Func<Obdavex.ApiManager.VaultItemEncryptedField, Obdavex.ApiManager.VaultEncryptedField> byc;
            public static Func<List<PasswordEntry>, bool> byd;
            public static Func<PasswordEntry, bool> bye;
            public static Func<PasswordEntry, string> byf;
            public static Func<PasswordEntry, string> byg;
            /// <summary>
            /// Six consecutive `DateTime` selectors over password entries, the shape used as keys
            /// for date ordering; `bys` through `byx` repeat the same shape.
            /// </summary>
            public static Func<PasswordEntry, DateTime> byh;
            public static Func<PasswordEntry, DateTime> byi;
            public static Func<PasswordEntry, DateTime> byj;
            public static Func<PasswordEntry, DateTime> byk;
            public static Func<PasswordEntry, DateTime> byl;
            public static Func<PasswordEntry, DateTime> bym;
            public static Func<PasswordEntry, string> byn;
            public static Func<PasswordEntry, string> byo;
            public static Func<PasswordEntry, bool> byp;
            public static Func<PasswordEntry, string> byq;
            public static Func<PasswordEntry, string> byr;
            public static Func<PasswordEntry, DateTime> bys;
            public static Func<PasswordEntry, DateTime> byt;
            public static Func<PasswordEntry, DateTime> byu;
            public static Func<PasswordEntry, DateTime> byv;
            public static Func<PasswordEntry, DateTime> byw;
            public static Func<PasswordEntry, DateTime> byx;
            public static Func<PasswordEntry, string> byy;
            public static Func<PasswordEntry, string> byz;
            public static Func<string, bool> bza;
            public static Func<PasswordEntry, bool> bzb;
            public static Func<PasswordEntry, bool> bzc;
            public static Func<Task> bzd;
            public static Func<PasswordEntry, bool> bze;
            public static Func<OnboardingTemplateFieldRow, bool> bzf;
            public static Func<PasswordVaultDynamicFieldRow, bool> bzg;
            public static Func<OnboardingTemplateFieldRow, bool> bzh;
            public static Func<Obdavex.ApiManager.VaultItemEncryptedField, bool> bzi;
            public static Func<Obdavex.ApiManager.VaultItemEncryptedField, Obdavex.ApiManager.VaultEncryptedField> bzj;
            public static Func<List<PasswordEntry>, bool> bzk;
            public static Func<PasswordEntry, bool> bzl;
            public static Func<PasswordEntry, string> bzm;
            public static Func<IGrouping<string, PasswordEntry>, PasswordEntry> bzn;
            public static Func<Obdavex.ApiManager.VaultPublicShareListItem, bool> bzo;
            public static Func<Obdavex.ApiManager.VaultPublicShareListItem, DateTimeOffset> bzp;
            public static Func<SecureShareLinkItem, bool> bzq;
            public static Func<SecureShareLinkItem, DateTimeOffset> bzr;
            public static Func<SecureShareLinkItem, string> bzs;
            public static Func<PasswordEntry, bool> bzt;
            public static Func<Obdavex.ApiManager.VaultItemEncryptedField, Obdavex.ApiManager.VaultEncryptedField> bzu;
            public static Func<Obdavex.ApiManager.VaultItem, bool> bzv;
            public static Func<Obdavex.ApiManager.VaultItem, bool> bzw;
            public static Func<Obdavex.ApiManager.VaultItem, bool> bzx;
            public static Func<Obdavex.ApiManager.VaultItem, bool> bzy;
            public static Func<Obdavex.ApiManager.VaultItem, bool> bzz;
            public static Func<Obdavex.ApiManager.VaultItem, bool> caa;
            public static Func<Obdavex.ApiManager.VaultItem, bool> cab;
            public static Func<Obdavex.ApiManager.VaultShareItem, bool> cac;
            public static Func<Obdavex.ApiManager.VaultItem, bool> cad;
            public static Func<Obdavex.ApiManager.VaultFolderShareItem, bool> cae;
            public static Func<Obdavex.ApiManager.VaultFolderShareItem, string> caf;
            public static Func<string, bool> cag;
            public static Func<Obdavex.ApiManager.VaultItem, bool> cah;
            public static Func<List<Obdavex.ApiManager.VaultItem>, IEnumerable<Obdavex.ApiManager.VaultItem>> cai;
            public static Func<Obdavex.ApiManager.VaultItem, bool> caj;
            public static Func<Obdavex.ApiManager.VaultItem, bool> cak;
            public static Func<Obdavex.ApiManager.VaultItem, string> cal;
            public static Func<IGrouping<string, Obdavex.ApiManager.VaultItem>, string> cam;
            public static Func<IGrouping<string, Obdavex.ApiManager.VaultItem>, Obdavex.ApiManager.VaultItem> can;
            public static Func<Obdavex.ApiManager.VaultItem, bool> cao;
            public static Func<Obdavex.ApiManager.VaultFolderShareItem, string> cap;
            public static Func<string, bool> caq;
            public static Func<Obdavex.ApiManager.VaultItemListResponse, bool> car;
            public static Func<Obdavex.ApiManager.VaultItem, bool> cas;
            public static Func<Obdavex.ApiManager.VaultItemListResponse, IEnumerable<Obdavex.ApiManager.VaultItem>> cat;
            public static Func<Obdavex.ApiManager.VaultItemType, bool> cau;
            /// <summary>
            /// Maps an item type to a task yielding an item list response, so applying it to
            /// several types produces several requests that can be awaited together.
            /// </summary>
            public static Func<Obdavex.ApiManager.VaultItemType, Task<Obdavex.ApiManager.VaultItemListResponse>> cav;
            public static Func<Obdavex.ApiManager.VaultItemListResponse, bool> caw;
            public static Func<Obdavex.ApiManager.VaultItem, bool> cax;
            public static Func<Obdavex.ApiManager.VaultItemListResponse, IEnumerable<Obdavex.ApiManager.VaultItem>> cay;
            public static Func<Obdavex.ApiManager.VaultItem, string> caz;
            public static Func<IGrouping<string, Obdavex.ApiManager.VaultItem>, Obdavex.ApiManager.VaultItem> cba;
            public static Func<FolderDisplay, bool> cbb;
            public static Func<FolderDisplay, string> cbc;
            public static Func<PasswordEntry, bool> cbd;
            public static Func<Obdavex.ApiManager.VaultItem, bool> cbe;
            public static Func<Obdavex.ApiManager.VaultItem, bool> cbf;
            public static Func<Obdavex.ApiManager.VaultItem, string> cbg;
            public static Func<IGrouping<string, Obdavex.ApiManager.VaultItem>, Obdavex.ApiManager.VaultItem> cbh;
            public static Func<Obdavex.ApiManager.VaultItem, bool> cbi;
            public static Func<Obdavex.ApiManager.VaultItem, bool> cbj;
            public static Func<Obdavex.ApiManager.VaultItem, string> cbk;
            public static Func<IGrouping<string, Obdavex.ApiManager.VaultItem>, Obdavex.ApiManager.VaultItem> cbl;
            public static Func<Obdavex.ApiManager.VaultItem, bool> cbm;
            public static Func<Obdavex.ApiManager.VaultItem, string> cbn;
            public static Func<Obdavex.ApiManager.VaultShareItem, bool> cbo;
            public static Func<Obdavex.ApiManager.VaultItem, bool> cbp;
            public static Func<Obdavex.ApiManager.VaultItem, string> cbq;
            public static Func<IGrouping<string, Obdavex.ApiManager.VaultItem>, string> cbr;
            public static Func<IGrouping<string, Obdavex.ApiManager.VaultItem>, Obdavex.ApiManager.VaultItem> cbs;
            public static Func<PasswordEntry, bool> cbt;
            public static Func<PasswordEntry, string> cbu;
            public static Func<PasswordEntry, bool> cbv;
            public static Func<PasswordEntry, string> cbw;
            public static Func<FolderDisplay, bool> cbx;
            public static Func<FolderDisplay, string> cby;
            public static Func<Obdavex.ApiManager.VaultItem, bool> cbz;
            public static Func<Obdavex.ApiManager.VaultItem, bool> cca;
            public static Func<Obdavex.ApiManager.VaultItem, string> ccb;
            public static Func<IGrouping<string, Obdavex.ApiManager.VaultItem>, Obdavex.ApiManager.VaultItem> ccc;
            /// <summary>
            /// Maps a vault item to a task whose result pairs that item with a public share list
            /// response; `cce` and `ccf` then test and unpack that paired result.
            /// </summary>
            public static Func<Obdavex.ApiManager.VaultItem, Task<aw<Obdavex.ApiManager.VaultItem, Obdavex.ApiManager.VaultPublicShareListResponse>>> ccd;
            public static Func<aw<Obdavex.ApiManager.VaultItem, Obdavex.ApiManager.VaultPublicShareListResponse>, bool> cce;
            public static Func<aw<Obdavex.ApiManager.VaultItem, Obdavex.ApiManager.VaultPublicShareListResponse>, Obdavex.ApiManager.VaultItem> ccf;
            public static Func<PasswordEntry, bool> ccg;
            public static Func<PasswordEntry, bool> cci;
            public static Func<PasswordEntry, bool> ccj;
            public static Func<PasswordEntry, bool> cck;
            public static Func<PasswordEntry, string> ccl;
            public static Func<IGrouping<string, PasswordEntry>, PasswordEntry> ccm;
            public static Func<PasswordEntry, bool> ccn;
            public static Func<string, bool> cco;
            public static Func<string, bool> ccp;
            public static Func<string, bool> ccq;
            public static Func<char, bool> ccr;
            public static Func<Obdavex.ApiManager.VaultItemTypeField, bool> ccs;
            public static Func<PasswordEntry, bool> cct;
            public static Func<Obdavex.ApiManager.VaultActivityLog, bool> ccu;
            /// <summary>
            /// Projects an activity log to a pair of a string and a nullable `DateTime`; `ccw`
            /// through `cda` filter, key, group and reduce those pairs to a string or a `DateTime`
            /// per group.
            /// </summary>
            public static Func<Obdavex.ApiManager.VaultActivityLog, ax<string, DateTime?>> ccv;
            public static Func<ax<string, DateTime?>, bool> ccw;
            public static Func<ax<string, DateTime?>, string> ccx;
            public static Func<IGrouping<string, ax<string, DateTime?>>, string> ccy;
            public static Func<ax<string, DateTime?>, DateTime> ccz;
            public static Func<IGrouping<string, ax<string, DateTime?>>, DateTime> cda;
            public static Func<PasswordVaultDynamicFieldRow, bool> cdb;
            public static Func<PasswordVaultViewModel.CreateItemDynamicFieldSnapshot, bool> cdc;
            public static Func<PasswordVaultViewModel.CreateItemDynamicFieldSnapshot, bool> cdd;
            public static Func<PasswordVaultDynamicFieldRow, bool> cde;
            public static Func<PasswordVaultViewModel.CreateItemCustomFieldSnapshot, bool> cdf;
            public static Func<PasswordVaultViewModel.CreateItemCustomFieldSnapshot, bool> cdg;
            public static Func<PasswordVaultDynamicFieldRow, bool> cdh;
            public static Func<PasswordVaultViewModel.CreateItemDynamicFieldSnapshot, bool> cdi;
            public static Func<PasswordVaultViewModel.CreateItemDynamicFieldSnapshot, bool> cdj;
            public static Func<PasswordVaultDynamicFieldRow, bool> cdk;
            public static Func<PasswordVaultDynamicFieldRow, string> cdl;
            public static Func<PasswordVaultViewModel.CreateItemDynamicFieldSnapshot, bool> cdm;
            public static Func<PasswordVaultViewModel.CreateItemDynamicFieldSnapshot, string> cdn;
            /// <summary>
            /// A parameterless function returning a `MessageBoxResult`, the shape of a deferred
            /// call that shows a message box and hands back the user's choice; `cds` and `cdw`
            /// through `cea` share it.
            /// </summary>
            public static Func<MessageBoxResult> cdo;
            public static Func<PasswordVaultWebsiteRow, bool> cdp;
            public static Func<PasswordVaultDynamicFieldRow, bool> cdq;
            public static Func<PasswordVaultDynamicFieldRow, bool> cdr;
            public static Func<MessageBoxResult> cds;
            public static Func<PasswordVaultWebsiteRow, bool> cdt;
            public static Func<PasswordVaultDynamicFieldRow, bool> cdu;
            public static Func<PasswordVaultDynamicFieldRow, bool> cdv;
            public static Func<MessageBoxResult> cdw;
            public static Func<MessageBoxResult> cdx;
            public static Func<MessageBoxResult> cdy;
            public static Func<MessageBoxResult> cdz;
            public static Func<MessageBoxResult> cea;
            public static Func<PasswordVaultDynamicFieldRow, bool> ceb;
            public static Func<PasswordVaultDynamicFieldRow, bool> cec;
            public static Func<PasswordVaultDynamicFieldRow, bool> ced;
            public static Func<PasswordVaultDynamicFieldRow, bool> cee;
            public static Func<PasswordVaultDynamicFieldRow, bool> cef;
            public static Func<PasswordVaultDynamicFieldRow, bool> ceg;
            public static Func<PasswordVaultDynamicFieldRow, bool> ceh;
            public static Func<VaultItemTypeDisplay, bool> cei;
            public static Func<VaultItemTypeDisplay, string> cej;
            public static Func<VaultItemTypeDisplay, bool> cek;
            public static Func<PasswordVaultDynamicFieldRow, bool> cel;
            public static Func<PasswordVaultDynamicFieldRow, bool> cem;
            public static Func<Obdavex.ApiManager.VaultItemTypeField, bool> cen;
            public static Func<Obdavex.ApiManager.VaultItemTypeField, string> ceo;
            public static Func<PasswordVaultDynamicFieldRow, bool> cep;
            public static Func<PasswordVaultDynamicFieldRow, bool> ceq;
            public static Func<Obdavex.ApiManager.VaultActivityLog, bool> cer;
            public static Func<PasswordVaultActivityRow, bool> ces;
            public static Func<Obdavex.ApiManager.VaultActivityLog, bool> cet;
            public static Func<PasswordVaultActivityRow, bool> ceu;
            public static Func<Obdavex.ApiManager.VaultActivityLog, bool> cev;
            /// <summary>
            /// Maps an integer to a task yielding an activity log response, the shape of a per-page
            /// fetch when the integer is a page number.
            /// </summary>
            public static Func<int, Task<Obdavex.ApiManager.VaultActivityLogResponse>> cew;
            public static Func<Obdavex.ApiManager.VaultActivityLog, bool> cex;
            public static Func<VaultTemplateCategoryGroup, bool> cey;
            public static Func<VaultTemplateCategoryGroup, bool> cez;
            public static Func<Obdavex.ApiManager.VaultTemplateCategory, bool> cfa;
            public static Func<Obdavex.ApiManager.VaultTemplate, bool> cfb;
            public static Func<Obdavex.ApiManager.VaultTemplateCategory, bool> cfc;
            public static Func<Obdavex.ApiManager.VaultTemplate, bool> cfd;
            public static Func<PasswordVaultTemplateListItem, string> cfe;
            public static Func<VaultTemplateCategoryGroup, string> cff;

            /// <summary>
            /// Runs once, before the first access to any static member of `im`, so `buw` is set
            /// before anyone reads it.
            /// </summary>
            static im()
            {
                buw = new im();
            }

            /// <summary>
            /// True only when the subscription's business domain slug contains "vault" or
            /// "password", ignoring case. For example, slug "Password-Manager" gives
            /// `IndexOf("password")` = 0, so the result is true, while slug "crm" gives -1 for both
            /// words and the result is false. A null subscription returns false at the end.
            /// </summary>
            internal bool cgy(Obdavex.ApiManager.NewSubscription s)
            {
                if (s != null)
                {
                    // `?.` makes a null `BusinessDomain` yield a null slug, so that case returns
                    // false instead of throwing. The later direct `s.BusinessDomain.Slug` reads
                    // run only after that null test passed.
                    return s.BusinessDomain?.Slug != null && (s.BusinessDomain.Slug.IndexOf("vault", StringComparison.OrdinalIgnoreCase) >= 0 || s.BusinessDomain.Slug.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0);
                }

                return false;
            }

            /// <summary>
            /// Filters out null activity logs so later steps can read log members without checks.
            /// </summary>
            internal bool cpb(Obdavex.ApiManager.VaultActivityLog log) => log != null;
            /// <summary>
            /// Keeps only non-null rows whose `Text` has a visible character. A row with `Text` "
            /// " or "" is dropped, and so is a row with null `Text`.
            /// </summary>
            internal bool cpc(PasswordVaultActivityRow line) => line != null && !string.IsNullOrWhiteSpace(line.Text);
            /// <summary>
            /// Drops null template categories; `cpj` below does the same for templates.
            /// </summary>
            internal bool cpi(Obdavex.ApiManager.VaultTemplateCategory category) => category != null;
            internal bool cpj(Obdavex.ApiManager.VaultTemplate template) => template != null;
        }

        /// <summary>
        /// Carries a view-model reference together with the add-type data and flow version that its
        /// methods need when they run later. All fields are public and must be filled before a
        /// method is called.
        /// </summary>
        private sealed class ir
        {
            /// <summary>
            /// Target of every method here; if it is null, each method throws
            /// `NullReferenceException` on its first member access.
            /// </summary>
            public PasswordVaultViewModel cpw;
            public string title;
            public string code;
            public string typeUuid;
            /// <summary>
            /// The value of the view model's `_beginAddFlowVersion` when this holder was filled.
            /// `cpy` compares it with the current value to detect that a newer add flow has
            /// started.
            /// </summary>
            public int addFlowVersion;
            /// <summary>
            /// Type uuid the deferred refresh was meant for. It is compared with the active add
            /// type uuid ignoring case, so a null here never matches, because the active uuid is
            /// read as empty when null.
            /// </summary>
            public string hydratedTypeUuid;

            /// <summary>
            /// Switches the editor into add mode for the type in `title`, `code` and `typeUuid`. It
            /// first closes the generator list, add menu, folder picker, activity log and password
            /// history popups, then records the active type, and only then resets the edit fields.
            /// The editor folder is taken from the folder selected in the list.
            /// </summary>
            internal void cpx()
            {
                cpw.SetPasswordGeneratorListOpen(false);
                cpw.IsAddMenuOpen = false;
                cpw.IsFolderPickerOpen = false;
                cpw.IsActivityLogOpen = false;
                cpw.IsPasswordHistoryOpen = false;
                cpw.ActiveAddTypeName = title;
                // The stored code comes from `NormalizeAddTypeCode`, which receives both the raw
                // code and the title, so the title is available to it when the code alone is not
                // enough.
                cpw.ActiveAddTypeCode = NormalizeAddTypeCode(code, title);
                // A null uuid is stored as empty, so later case-insensitive comparisons such as
                // the one in `cpy` never see null from this path.
                cpw._activeAddTypeUuid = typeUuid ?? string.Empty;
                cpw.SelectedFolderForEditor = cpw.SelectedFolder;
                // Clears the selection by writing the backing field, then raises the
                // `SelectedEntry` and `IsEntrySelected` notifications by hand so bindings still
                // refresh.
                cpw._selectedEntry = null;
                cpw.NotifyOfPropertyChange(() => cpw.SelectedEntry);
                cpw.NotifyOfPropertyChange(() => cpw.IsEntrySelected);
                cpw.ClearEditFields();
                // Prefills the site name from the active template only when the prefill flag is
                // on, a template exists and its name has a visible character; any other case
                // leaves it empty. For example, template name "  " gives an empty site name.
                cpw.EditSiteName = cpw._activeAddTemplatePrefillsContent && cpw._activeAddTemplate != null && !string.IsNullOrWhiteSpace(cpw._activeAddTemplate.Name)
                    ? cpw._activeAddTemplate.Name
                    : string.Empty;
                // Defaults the username to the saved settings value, with null read as empty and
                // surrounding spaces trimmed, so " alex " becomes "alex".
                cpw.EditUsername = (Properties.Settings.Default.Username ?? string.Empty).Trim();
                cpw.EditTwoFactorSecret = string.Empty;
                cpw.EditSecondaryValue = string.Empty;
                cpw.EditTertiaryValue = string.Empty;
                cpw.EditQuaternaryValue = string.Empty;
                cpw.EditQuinaryValue = string.Empty;
                cpw.EditReminderDate = string.Empty;
                cpw.SelectedAttachmentImagePath = string.Empty;
                cpw.IsAttachmentImageDragOver = false;
                // These three calls come after the edit fields were cleared and the type fields
                // assigned above, so they work from the reset state. A pending generated password
                // is applied last, so the refresh of collections and dynamic fields just before it
                // does not wipe it.
                cpw.PopulateEditorCollectionsFromCurrentFields();
                cpw.PopulateDynamicFieldsForCurrentType();
                cpw.ApplyPendingGeneratedPasswordToCurrentAddFlow();
                // User custom fields are emptied after the dynamic fields are built, so no custom
                // rows from a previous entry carry over into the new item.
                cpw.EditorUserCustomFields.Clear();
                cpw.IsPasswordVisible = false;
                // Add mode is switched on only after every field has been reset. The notifications
                // below then make the section visibility, the icon and the drawer bindings re-read
                // their values in the new mode.
                cpw.IsAddMode = true;
                cpw.NotifyOfPropertyChange(() => cpw.ShowPasswordCriteria);
                cpw.NotifyOfPropertyChange(() => cpw.ShowLoginDetailsSection);
                cpw.NotifyOfPropertyChange(() => cpw.ShowWebsiteSection);
                cpw.NotifyOfPropertyChange(() => cpw.ShowNotesSection);
                cpw.NotifyOfPropertyChange(() => cpw.ShowAttachmentSection);
                cpw.NotifyOfPropertyChange(() => cpw.ActiveTypeIconPath);
                cpw.NotifyOfPropertyChange(() => cpw.ShowAddDrawer);
                cpw.NotifyOfPropertyChange(() => cpw.ShowEntryDrawer);
                // An embedded onboarding add skips opening the home add panel, and `?.` also skips
                // it when there is no home view model.
                if (!cpw._isOnboardingEmbeddedAdd)
                    cpw._homeViewModel?.OpenVaultAddPanel();
            }

            /// <summary>
            /// Deferred refresh of the dynamic fields that acts only if nothing changed since it
            /// was queued. It returns early if a newer add flow has started (for example,
            /// `addFlowVersion` 3 while `_beginAddFlowVersion` is now 4), if add mode was left, or
            /// if the active type uuid no longer equals `hydratedTypeUuid`.
            /// </summary>
            internal void cpy()
            {
                if (addFlowVersion != cpw._beginAddFlowVersion
                    || !cpw.IsAddMode
                    || !string.Equals(cpw._activeAddTypeUuid ?? string.Empty, hydratedTypeUuid, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // After the repopulate, the four notifications make the editor re-read whether
                // dynamic fields exist, whether any is invalid, whether saving is allowed and
                // whether the password criteria show.
                cpw.PopulateDynamicFieldsForCurrentType();
                cpw.NotifyOfPropertyChange(() => cpw.HasDynamicEditorFields);
                cpw.NotifyOfPropertyChange(() => cpw.HasInvalidDynamicEditorFields);
                cpw.NotifyOfPropertyChange(() => cpw.CanSaveEntry);
                cpw.NotifyOfPropertyChange(() => cpw.ShowPasswordCriteria);
            }

            /// <summary>
            /// Closes the drawer through `ForceCloseDrawer` on the held view model.
            /// </summary>
            internal void cpz()
                => cpw.ForceCloseDrawer();

            /// <summary>
            /// Resets the editor into add mode like `cpx` but keeps the current add type. It does
            /// not close popups or change the type name, code or uuid, and it does not set
            /// `EditSiteName`, which stays as `ClearEditFields` leaves it. The remaining steps run
            /// in the same order as in `cpx`, for the same reasons.
            /// </summary>
            internal void cqa()
            {
                cpw.SelectedFolderForEditor = cpw.SelectedFolder;
                cpw._selectedEntry = null;
                cpw.NotifyOfPropertyChange(() => cpw.SelectedEntry);
                cpw.NotifyOfPropertyChange(() => cpw.IsEntrySelected);
                cpw.ClearEditFields();
                cpw.EditUsername = (Properties.Settings.Default.Username ?? string.Empty).Trim();
                cpw.EditTwoFactorSecret = string.Empty;
                cpw.EditSecondaryValue = string.Empty;
                cpw.EditTertiaryValue = string.Empty;
                cpw.EditQuaternaryValue = string.Empty;
                cpw.EditQuinaryValue = string.Empty;
                cpw.EditReminderDate = string.Empty;
                cpw.SelectedAttachmentImagePath = string.Empty;
                cpw.IsAttachmentImageDragOver = false;
                cpw.PopulateEditorCollectionsFromCurrentFields();
                cpw.PopulateDynamicFieldsForCurrentType();
                cpw.ApplyPendingGeneratedPasswordToCurrentAddFlow();
                cpw.EditorUserCustomFields.Clear();
                cpw.IsPasswordVisible = false;
                cpw.IsAddMode = true;
                cpw.NotifyOfPropertyChange(() => cpw.ShowPasswordCriteria);
                cpw.NotifyOfPropertyChange(() => cpw.ShowLoginDetailsSection);
                cpw.NotifyOfPropertyChange(() => cpw.ShowWebsiteSection);
                cpw.NotifyOfPropertyChange(() => cpw.ShowNotesSection);
                cpw.NotifyOfPropertyChange(() => cpw.ShowAttachmentSection);
                cpw.NotifyOfPropertyChange(() => cpw.ActiveTypeIconPath);
                cpw.NotifyOfPropertyChange(() => cpw.ShowAddDrawer);
                cpw.NotifyOfPropertyChange(() => cpw.ShowEntryDrawer);
                if (!cpw._isOnboardingEmbeddedAdd)
                    cpw._homeViewModel?.OpenVaultAddPanel();
            }
        }

        /// <summary>
        /// Ties one detail-history load to the entry uuid it was started for, so its callbacks can
        /// tell whether that entry is still the one on screen.
        /// </summary>
        private sealed class iy
        {
            /// <summary>
            /// Compared ignoring case with the view model's `_detailActivityEntryUuid`, so "ABC"
            /// and "abc" count as the same entry.
            /// </summary>
            public string entryUuid;
            public int refreshVersion;
            public PasswordVaultViewModel cqg;

            /// <summary>
            /// Clears the detail-history loading flag only if the detail view still shows the entry
            /// this load was for. If the user has moved to another entry, the flag is left alone,
            /// because it then belongs to that entry's load.
            /// </summary>
            internal void cqh()
            {
                if (string.Equals(cqg._detailActivityEntryUuid, entryUuid, StringComparison.OrdinalIgnoreCase))
                    cqg.IsDetailHistoryLoading = false;
            }

            /// <summary>
            /// Filters activity logs to those `IsMatchingDetailActivityLog` accepts for the held
            /// entry uuid.
            /// </summary>
            internal bool cqi(Obdavex.ApiManager.VaultActivityLog log) => IsMatchingDetailActivityLog(log, entryUuid);

            /// <summary>
            /// Same guarded reset as `cqh`: the loading flag is cleared only while the detail view
            /// still shows the same entry.
            /// </summary>
            internal void cqj()
            {
                if (string.Equals(cqg._detailActivityEntryUuid, entryUuid, StringComparison.OrdinalIgnoreCase))
                    cqg.IsDetailHistoryLoading = false;
            }
        }

        private sealed partial class iz
        {
            /// <summary>
            /// Activity rows gathered for the entry so far.
            /// </summary>
            public List<PasswordVaultActivityRow> matchingLines;
            /// <summary>
            /// The first activity-log page response that was fetched.
            /// </summary>
            public Obdavex.ApiManager.VaultActivityLogResponse firstPage;
            /// <summary>
            /// Link back to the `iy` holder, which gives access to the entry uuid, the refresh
            /// counter and the view model without copying them here.
            /// </summary>
            public iy cqk;
        }
    }
}
