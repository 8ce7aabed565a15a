/*
 * Has the Android runtime update resource ID values when the Resource class is first used.
 */
#pragma warning disable 1591

namespace SyreRix.Droid {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Android.Build.Tasks", "13.0.0.73")]
    public partial class Resource {
        /// <summary>
        /// Being static, this runs once, before any other member of Resource is used.
        /// </summary>
        static Resource() {
            global::Android.Runtime.ResourceIdManager.UpdateIdValues();
        }
    }
}
