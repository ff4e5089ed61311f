namespace Obdavex.Interfaces
{
    /// <summary>A screen shown as a tab of the home conductor; the tab strip reads its Title.</summary>
    public interface IMainScreenTabItem
    {
        string Title { get; }
    }

    /// <summary>Marks a screen that the profile conductor shows as one of its tabs.</summary>
    public interface IProfileTabItem
    {
    }
}
