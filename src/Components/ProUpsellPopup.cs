/*
 * Tells a free user, modally, that the feature they clicked needs the paid plan.
 */
using TuneUP.Services;

namespace TuneUP.Components
{
    public static class ProUpsellPopup
    {
        public static void Show()
        {
            ErrorPopup.Show(LocalizationManager.Instance["ProUpsell_Message"], LocalizationManager.Instance["ProUpsell_Title"]);
        }
    }
}
