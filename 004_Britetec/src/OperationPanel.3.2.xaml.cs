/*
 * Part of a WPF user control. Typed getters read its dependency properties, handlers react to
 * main-window and active-state changes, and a tick handler alternates a button's colors. Small
 * nested classes each hold a panel reference plus a value and write that value into the panel's
 * dependency properties from one apply method. Their public fields must be filled in before the
 * apply method is called.
 */
using Britetec.Models;
using Britetec.Operations;
using Britetec.Tools;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Navigation;
using Application = System.Windows.Application;
using ProgressType = Britetec.Hardware.BritetecInterface.ProgressType;

namespace Britetec
{
	public sealed partial class OperationPanel : UserControl, INotifyPropertyChanged
	{
		private bool GetHasResult()
		{
			return (bool)GetValue(HasResultProperty);
		}

		#region Protocol properties
		private ATProtocol GetCurrentProtocol()
		{
			return (ATProtocol)GetValue(CurrentProtocolProperty);
		}
		#endregion

		private bool GetIsSelected()
		{
			return (bool)GetValue(IsSelectedProperty);
		}

		#region Protocol category properties
		private bool GetIsBusy()
		{
			return (bool)GetValue(IsBusyProperty);
		}

		private bool GetIsReady()
		{
			return (bool)GetValue(IsReadyProperty);
		}

		private bool GetIsComplete()
		{
			return (bool)GetValue(IsCompleteProperty);
		}
		#endregion

		private string GetTitle()
		{
			return (string)GetValue(TitleProperty);
		}

		private string GetStatus()
		{
			return (string)GetValue(StatusProperty);
		}

		private bool GetIsRunning()
		{
			return (bool)GetValue(IsRunningProperty);
		}

		private void OnMainWindowPropertyChanged(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Only a change of "IsActive" leads to cvc; notifications for every other property
			// name are ignored.
			if (e.PropertyName.Equals("IsActive"))
			{
				cvc();
			}
		}

		private void OnActiveStateChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// cvf runs only when the new value is false, that is, on deactivation.
			if (!(bool)e.NewValue)
				cvf();
		}

		private void OnHighlightTick(object sender, EventArgs e)
		{
			// Each tick flips the colors by comparing references. A white background becomes the
			// theme brush with white text. The next tick no longer sees Brushes.White, so it
			// restores white with themed text.
			if (ThemeButton.Background == Brushes.White)
			{
				ThemeButton.SetResourceReference(BackgroundProperty, "PrimaryHueMidBrush");
				ThemeButton.Foreground = Brushes.White;
			}
			else
			{
				ThemeButton.Background = Brushes.White;
				ThemeButton.SetResourceReference(ForegroundProperty, "PrimaryHueMidBrush");
			}
		}

		private void RunWithCurrentToken()
		{
			cvb(ctl.Token);
		}

		private void RefreshSupportedButton()
		{
			ATTools.eaw(Dispatcher, () =>
			{
				// Both references are checked so the lambda does nothing when the owner window or
				// the button is absent.
				if (OwnerWindow != null && SupportedButton != null)
				{
					SupportedButton.IsEnabled = OwnerWindow.IsSupportAvailable; ;
				}
			});
		}

		[Serializable]
		private sealed class LinkHandlers
		{
			/// <summary>
			/// These static delegate fields are shared by every instance.
			/// </summary>
			public static Func<char, bool> SpacingPredicate;

			public static Func<string, string> TrimFunc;

			public static Func<bool> IsWindowActiveFunc;

			public LinkHandlers()
			{
			}

			internal bool IsSpacingCharacter(char chr)
			{
				// Returns true for every character except non-spacing marks, such as combining
				// accents.
				return ((Char.GetUnicodeCategory(chr) != System.Globalization.UnicodeCategory.NonSpacingMark));
			}

			internal string TrimText(string character)
			{
				return (character.Trim());
			}

			internal bool IsMainWindowActive()
			{
				try
				{
					// Any exception while reading the main window's state is logged and treated as
					// inactive.
					return Application.Current.MainWindow.IsActive;
				}
				catch (Exception exception)
				{
					OperationPanel.csp.Error(exception);
					return false;
				}
			}
		}

		private sealed class TextPropertySetter
		{
			public OperationPanel Panel;

			public string Text;

			internal void ApplyText()
			{
				// Panel must be assigned first, or this call throws.
				Panel.SetValue(TitleProperty, Text);
			}
		}

		private sealed class StatusUpdater
		{
			public OperationPanel Panel;

			public string Status;

			internal void ApplyStatus()
			{
				// The status is written and IsRunning is cleared before the four eny calls run.
				Panel.SetValue(StatusProperty, Status);
				Panel.SetValue(IsRunningProperty, false);
				Panel.eny(StringResources.st(-495375435));
				Panel.eny(StringResources.st(-495375479));
				Panel.eny(StringResources.st(-495377309));
				Panel.eny(StringResources.st(-495377291));
			}
		}

		private sealed class FlagSetter
		{
			public OperationPanel Panel;

			public bool Flag;

			internal void ApplyFlag()
			{
				// Flag is written as given, so this can both start and stop the running state.
				Panel.SetValue(IsRunningProperty, Flag);
			}
		}

		private sealed partial class ScanContext
		{
			public OperationPanel Panel;

			public Britetec.Hardware.Models.ATEcuLayout Layout;

			public Britetec.Hardware.NetworkUsageCounter Counter;

			public string Name;
		}

	}
}
