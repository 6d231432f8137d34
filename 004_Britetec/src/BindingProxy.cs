/*
 * Holds a single object in the Data dependency property of a Freezable. CreateInstanceCore returns
 * a fresh BindingProxy, which Freezable needs whenever it makes a new instance.
 */
using System.Windows;

namespace Britetec
{
    public class BindingProxy : Freezable
    {
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }

        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }
    }
}
