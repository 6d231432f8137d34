/*
 * Code-behind class for a WPF resource dictionary; its constructor is empty.
 */
using System.Windows;

namespace Britetec
{
    public sealed partial class CustomMaterialDictionary : ResourceDictionary
    {
        public CustomMaterialDictionary()
        {
        }
    }
}
