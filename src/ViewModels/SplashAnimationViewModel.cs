namespace Obdavex.ViewModels
{
    /// <summary>App opening animation shown between splash and home/login.</summary>
    public class SplashAnimationViewModel
    {
    }
}
