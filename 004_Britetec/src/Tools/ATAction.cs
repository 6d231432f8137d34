/*
 * A bindable action item. It carries display text, a culture-invariant text, availability and
 * visibility flags, and either a PackIcon kind or a DrawingImage with a brush. Callers register
 * callbacks with AddActionPerformHandler, and Perform invokes them with the action itself. Both
 * the PropertyChanged event and the handler list are updated with a compare-exchange retry loop,
 * so concurrent adds and removes are not lost. Only IsAvailable and MustBeVisible raise
 * PropertyChanged; text and icon changes do not.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace Britetec.Tools
{
  public class ATAction : INotifyPropertyChanged
  {
    private string MyText;
    private string MyTextInvariantCulture;
    private bool MyIsAvailable;
    private bool MyMustBeVisible;
    /// <summary>
    /// Records whether Icon was ever assigned, because a default PackIconKind value cannot show
    /// that by itself.
    /// </summary>
    private bool MyIconIsSet;
    private PackIconKind MyIcon;
    private ActionPerformHandler MyActionPerformHandlers = null;
    private PropertyChangedEventHandler MyPropertyChanged;
    private Brush MyBrushColor;
    private DrawingImage MyDImage;
    private bool MyHasAnIcon;
    public event PropertyChangedEventHandler PropertyChanged
    {
      add
      {
        // Reads the field, builds the combined delegate, and swaps it in only if the field is
        // unchanged; otherwise it retries with the newer value.
        PropertyChangedEventHandler current = MyPropertyChanged;
        PropertyChangedEventHandler previous;
        do
        {
          previous = current;
          PropertyChangedEventHandler combined = (PropertyChangedEventHandler)Delegate.Combine(previous, value);
          current = System.Threading.Interlocked.CompareExchange(ref MyPropertyChanged, combined, previous);
        } while (current != previous);
      }

      remove
      {
        PropertyChangedEventHandler current = MyPropertyChanged;
        PropertyChangedEventHandler previous;
        do
        {
          previous = current;
          PropertyChangedEventHandler reduced = (PropertyChangedEventHandler)Delegate.Remove(previous, value);
          current = System.Threading.Interlocked.CompareExchange(ref MyPropertyChanged, reduced, previous);
        } while (current != previous);
      }
    }
    /// <summary>
    /// Without an icon or image, HasAnIcon stays false, DImage stays null and the Icon getter
    /// throws.
    /// </summary>
    public ATAction(string ActionText, string ActionTextInvariantCulture, bool Available = true)
    {
      this.MyText = ActionText;
      MyTextInvariantCulture = ActionTextInvariantCulture;
      IsAvailable = Available;
    }

    public ATAction(
      string ActionText, 
      string ActionTextInvariantCulture, 
      PackIconKind IconKind, 
      Brush Color, 
      bool Available = true)
    {
      MyText = ActionText;
      MyTextInvariantCulture = ActionTextInvariantCulture;
      SetIconOrImage(IconKind, Color);
      IsAvailable = Available;
    }

    public ATAction(string ActionText, string ActionTextInvariantCulture, DrawingImage Image, Brush Color, bool Available = true)
    {
      MyText = ActionText;
      MyTextInvariantCulture = ActionTextInvariantCulture;

      // A null image is replaced by an application resource. If that lookup also yields null,
      // SetIconOrImage throws ArgumentException.
      Image = Image ??
      Application.Current.TryFindResource("evtador_consolelogex") as DrawingImage;
      SetIconOrImage(Image, Color);
      IsAvailable = Available;
    }

    /// <summary>
    /// Delegate.Combine keeps duplicates, so adding the same handler twice makes Perform call it
    /// twice. Remove drops only its last occurrence.
    /// </summary>
    public void AddActionPerformHandler(ActionPerformHandler Handler)
    {
      ActionPerformHandler temp1 = MyActionPerformHandlers;
      ActionPerformHandler temp2;
      do
      {
        temp2 = temp1;
        ActionPerformHandler temp3 = (ActionPerformHandler)Delegate.Combine(temp2, Handler);
        temp1 = System.Threading.Interlocked.CompareExchange(ref MyActionPerformHandlers, temp3, temp2);
      } while (temp1 != temp2);
    }

    public void RemoveActionPerformHandler(ActionPerformHandler Handler)
    {
      ActionPerformHandler temp1 = MyActionPerformHandlers;
      ActionPerformHandler temp2;
      do
      {
        temp2 = temp1;
        ActionPerformHandler temp3 = (ActionPerformHandler)Delegate.Remove(temp2, Handler);
        temp1 = System.Threading.Interlocked.CompareExchange(ref MyActionPerformHandlers, temp3, temp2);
      } while (temp1 != temp2);
    }

    public delegate void ActionPerformHandler(ATAction Action);

    #region interface
    public string Text
    {
      // Null or whitespace gives an empty string, and anything else is upper-cased invariantly, so
      // "Save" reads as "SAVE".
      get => string.IsNullOrWhiteSpace(MyText) ? string.Empty : MyText.ToUpper(CultureInfo.InvariantCulture);
      protected set => MyText = value;
    }

    public string TextInvariantCulture
    {
      get => string.IsNullOrWhiteSpace(MyTextInvariantCulture) ? string.Empty : MyTextInvariantCulture.ToUpper(CultureInfo.InvariantCulture);
      protected set => MyTextInvariantCulture = value;
    }

    public PackIconKind Icon
    {
      // Throws if no icon kind was ever set. A later switch to an image leaves the old kind
      // readable here, so HasAnIcon is the flag to test.
      get => MyIconIsSet ? MyIcon :
throw new Exception("Don't call me if I'm without an icon");
      private set
      {
        MyIconIsSet = true;
        MyIcon = value;
      }
    }

    public Brush BrushColor
    {
      get => MyBrushColor;
      private set => MyBrushColor = value;
    }

    public DrawingImage DImage
    {
      get => MyDImage;
      private set => MyDImage = value;
    }

    public bool HasAnIcon
    {
      get => MyHasAnIcon;
      private set => MyHasAnIcon = value;
    }
    #endregion interface
    public bool IsAvailable
    {
      get => MyIsAvailable;
      set
      {
        MyIsAvailable = value;
        RaisePropertyChanged(nameof(IsAvailable));
      }
    }

    public bool MustBeVisible
    {
      get => MyMustBeVisible;
      protected set
      {
        MyMustBeVisible = value;
        RaisePropertyChanged(nameof(MustBeVisible));
      }
    }

    /// <summary>
    /// Reads the backing delegate directly; with no subscribers the call does nothing.
    /// </summary>
    protected void RaisePropertyChanged(string PropertyName) => MyPropertyChanged?.Invoke(this, new PropertyChangedEventArgs(PropertyName));

    /// <summary>
    /// Runs the handlers in the order they were added, on the calling thread; with none registered
    /// it does nothing.
    /// </summary>
    public void Perform() => MyActionPerformHandlers?.Invoke(this);


    /// <summary>
    /// Takes an object so that either kind fits. A null brush becomes black. An image clears
    /// HasAnIcon, and an icon clears DImage.
    /// </summary>
    public void SetIconOrImage(
      object IconOrImage, 
      Brush Color)
    {

      if (IconOrImage is DrawingImage image)
      {
        DImage = image;
        BrushColor = Color ?? Brushes.Black;
        HasAnIcon = false;
      }
      else if (IconOrImage is PackIconKind icons)
      {
        Icon = icons;
        BrushColor = Color ?? Brushes.Black;
        DImage = null;
        HasAnIcon = true;
      }
      else
      {
        // Reached for null and for any other type.
        throw new ArgumentException("Wrong not ico or drawing image");
      }
    }
  }
}
