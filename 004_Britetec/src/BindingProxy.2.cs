/*
 * Holds one bindable object value in a Freezable, so a XAML resource can carry data into bindings;
 * CreateInstanceCore returns a fresh BindingProxy, which Freezable cloning requires.
 */
using System.Windows;

namespace Britetec {
    public class BindingProxy : Freezable {
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register(am.st(-495330637), typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));

        public BindingProxy() {
        }

        #region Overrides
        protected override Freezable CreateInstanceCore() {
            return new
                BindingProxy();
        }
        #endregion

        public object Data {
            get => GetValue(DataProperty);
            set => SetValue(DataProperty, value);
        }

    }
}
