/*
 * Registers a skin named McSkin with the default DevExpress skin manager, loaded from resources
 * under the "SkinData." prefix in this assembly.
 */
using DevExpress.UserSkins;
using System.Reflection;

namespace DevExpress.UserSkins {
    public class BonusSkinsSmall {
        public static void Register() {
            DevExpress.Skins.SkinManager.Default.RegisterSkin(new DevExpress.Skins.Info.SkinBlobXmlCreator("McSkin", "SkinData.", typeof(DevExpress.UserSkins.BonusSkinsSmall).Assembly, null));
        }
    }
}
