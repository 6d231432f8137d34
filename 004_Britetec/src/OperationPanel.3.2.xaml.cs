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

		private string GetOutputText()
		{
			StringBuilder stringBuilder = new StringBuilder();

			foreach (var block in OutputBox.Document.Blocks)
			{

				if (block is Paragraph p)
				{
					foreach (var inline in p.Inlines)
					{
						if (inline is LineBreak)
						{
							stringBuilder.Append(Environment.NewLine);
						}
						else if (inline is Run run)
						{
							var t = new StringBuilder(run.Text);
							t = t.Replace("\r", Environment.NewLine);
							stringBuilder.Append(t.ToString());
						}
						else if (inline is Hyperlink link)
						{
							// A link is exported as its URL, not its label.
							stringBuilder.Append(link.NavigateUri.OriginalString);
						}
						else if (inline is InlineUIContainer container)
						{

							if (container.Child is WrapPanel imgTxt)
							{
								foreach (var c in imgTxt.Children)
								{
									// Handle images
									if (c is ATMethodImage img)
									{
										//Adding separate line for image
										stringBuilder.Append(Environment.NewLine + Environment.NewLine);
										stringBuilder.Append("INFO\t");
										stringBuilder.Append(Environment.NewLine + Environment.NewLine);
										//Message for the operation
										stringBuilder.Append(String.Format(Britetec.Properties.Resources.OperationListLoggingText, img.Method.FullName));
									}
									// Handle Text
									if (c is TextBlock txt)
									{
										// The TextBlock's first inline must be a Run, as
										// HeaderWriter builds it. Any other first inline makes
										// this cast throw.
										Run r = (Run)txt.Inlines.First();
										stringBuilder.Append((r).Text ?? String.Empty);
									}
								}
							}
						}
						else if (csp.IsDebugEnabled)
						{
							csp.Debug($"Inline ingnored: {inline.GetType()}");
						}
					}
				}
			}

			// Every line end in the export ends up as a lone "\r". A LineBreak adds "\r\n", which
			// collapses here to "\r". A Run "a\rb" becomes "a\r\nb" in the loop and "a\rb" again
			// here.
			stringBuilder = stringBuilder.Replace("\r\n", "\r");
			return stringBuilder.ToString();
		}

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
			// Only IsActive changes are acted on.
			if (e.PropertyName.Equals("IsActive"))
			{
				cvc();
			}
		}

		private void OnActiveStateChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Acts only when the state turns false.
			if (!(bool)e.NewValue)
				cvf();
		}

		private void AppendSeparatorParagraph()
		{
			// When the document holds only one block and it is empty or just "\r", that block is
			// dropped so the first section doesn't start under a blank paragraph. With two or more
			// blocks nothing is removed.
			if (OutputBox.Document.Blocks.LastBlock != null)
			{
				var txt = new TextRange(OutputBox.Document.Blocks.LastBlock.ElementStart, OutputBox.Document.Blocks.LastBlock.ElementEnd);
				if (txt.Text.Length == 0 || txt.Text.Equals("\r"))
				{
					if (OutputBox.Document.Blocks.Count == 1)
					{
						OutputBox.Document.Blocks.Remove(OutputBox.Document.Blocks.LastBlock);
					}
				}
			}



			// The new paragraph becomes LastBlock, which the header, link and message writers
			// append to. Its bottom border, with 30 of padding above it and 30 of margin below,
			// marks the end of the section.
			var p = new Paragraph();
			p.BorderBrush = (Brush)TryFindResource("MaterialDesign.Brush.ATBlack");
			// Adding mergins if need for VISUAL purpose
			var margin = p.Margin;
			margin.Bottom = 30;
			p.Margin = margin;
			var thickness = p.BorderThickness;
			thickness.Bottom = 1;
			p.BorderThickness = thickness;
			// Being sure to enough space between lower line of content
			var padding = p.Padding;
			padding.Bottom = 30;

			p.Padding = padding;
			//Attaching a new empty paragraph
			OutputBox.Document.Blocks.Add(p);
		}

		private void OnHighlightTick(object sender, EventArgs e)
		{
			// This compares by reference, so only a background set to Brushes.White matches. Any
			// other background counts as not white, so the first tick sets white and later ticks
			// alternate with the theme's primary brush.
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
				if (OwnerWindow != null && SupportedButton != null)
				{
					SupportedButton.IsEnabled = OwnerWindow.IsSupportAvailable; ;
				}
			});
		}

		[Serializable]
		private sealed class LinkHandlers
		{
			public static readonly LinkHandlers Shared = new LinkHandlers();

			public static Func<char, bool> SpacingPredicate;

			public static Func<string, string> TrimFunc;

			public static RequestNavigateEventHandler OpenLinkHandler;

			public static RequestNavigateEventHandler OpenShellHandler;

			public static Func<bool> IsWindowActiveFunc;

			public LinkHandlers()
			{
			}

			internal bool IsSpacingCharacter(char chr)
			{
				return ((Char.GetUnicodeCategory(chr) != System.Globalization.UnicodeCategory.NonSpacingMark));
			}

			internal string TrimText(string character)
			{
				return (character.Trim());
			}

			internal void OpenLinkInApp(object s, RequestNavigateEventArgs args)
			{
				// With /select, Explorer opens with the item selected. Quotes are stripped so the
				// path stays one quoted argument.
				Process.Start("explorer.exe", @"/select, " + "\"" + args.Uri.ToString().Replace("\"", string.Empty) + "\"");
			}

			internal void OpenLinkInShell(object s, RequestNavigateEventArgs args)
			{
				// On .NET Framework, Process.Start with a single string goes through the shell, so
				// the URL opens in its default handler.
				Process.Start(args.Uri.ToString());
			}

			internal bool IsMainWindowActive()
			{
				try
				{
					// Returns false instead of throwing when MainWindow is null or cannot be read.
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
				Panel.SetValue(TitleProperty, Text);
			}
		}

		private sealed class StatusUpdater
		{
			public OperationPanel Panel;

			public string Status;

			internal void ApplyStatus()
			{
				// A status update always clears IsRunning.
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
				Panel.SetValue(IsRunningProperty, Flag);
			}
		}

		private sealed class HeaderWriter
		{
			public ATOperationHeader Header;

			public OperationPanel Panel;

			internal void WriteHeader()
			{
				// Expects the last block to be a Paragraph, as AppendSeparatorParagraph leaves it.
				Paragraph paragraph = Panel.OutputBox.Document.Blocks.LastBlock as Paragraph;
				if (Header.IsSubHeader)
				{
					// A sub-header with a file name only records the name in ctu and adds a line
					// break. Its message is neither shown nor logged.
					if (!string.IsNullOrEmpty(Header.FileName))
					{
						Panel.ctu = Header.FileName;
						paragraph.Inlines.Add(new LineBreak());
					}
					else
					{
						Run message = new Run(Header.Message);
						message.FontWeight = FontWeights.Normal;
						message.Foreground = Panel.TryFindResource(StringResources.st(-495377325)) as Brush ?? Brushes.Black;
						paragraph.Inlines.Add(new LineBreak());
						paragraph.Inlines.Add(message);
						paragraph.Inlines.Add(new LineBreak());
						paragraph.Inlines.Add(new LineBreak());
						// The message is logged one line at a time, split on "\r", with blank
						// lines skipped.
						foreach (string line in Header.Message.Split('\r'))
						{
							if (!string.IsNullOrWhiteSpace(line))
							{
								OperationPanel.ctq.Log(LogLevel.Info, line);
							}
						}
					}
				}
				else
				{
					WrapPanel wrap = null;
					ATMethodImage image = new ATMethodImage(Panel.CurrentProtocol.Method);
					if (image != null)
					{
						image.Height = image.Width = 20;
						image.Stretch = Stretch.Uniform;
						image.Focusable = false;
						Thickness imageMargin = image.Margin;
						imageMargin.Right = 5;
						image.Margin = imageMargin;
						wrap = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
						wrap.Children.Add(image);
						paragraph.Inlines.Add(wrap);
					}

					Run run = new Run(Header.VehicleData);
					run.FontWeight = FontWeights.ExtraBold;
					run.Foreground = Panel.TryFindResource(StringResources.st(-495377325)) as Brush ?? Brushes.Black;
					wrap.Children.Add(new TextBlock(run) { VerticalAlignment = VerticalAlignment.Center });

					var icon = Header.MethodIcon;
					if (icon != null)
					{
						icon.Height = 20;
						icon.Width = 20;
						Thickness iconMargin = icon.Margin;
						iconMargin.Right = 5;
						icon.Margin = iconMargin;
						icon.VerticalAlignment = VerticalAlignment.Bottom;
						icon.Foreground = Panel.TryFindResource(StringResources.st(-495349626)) as Brush ?? Brushes.Black;
					}
					paragraph.Inlines.Add(new LineBreak());

					wrap = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
					wrap.Children.Add(icon);
					run = new Run(string.Concat(Header.EcuData,
						!string.IsNullOrEmpty(Header.McuData) ? string.Concat(StringResources.st(-495377357), Header.McuData) : string.Empty,
						StringResources.st(-495377346),
						Header.InternationalizedOperation));
					run.FontWeight = FontWeights.ExtraBold;
					run.Foreground = Panel.TryFindResource(StringResources.st(-495377325)) as Brush ?? Brushes.Black;
					paragraph.Inlines.Add(run);
					wrap.Children.Add(new TextBlock(run) { VerticalAlignment = VerticalAlignment.Center });
					paragraph.Inlines.Add(wrap);
					paragraph.Inlines.Add(new LineBreak());
					paragraph.Inlines.Add(new LineBreak());

					// Two empty lines in the log separate this operation from the previous one.
					OperationPanel.ctq.Log(LogLevel.Info, string.Concat(Environment.NewLine, Environment.NewLine));
					// The log summary uses Operation and the method name, while the on-screen line
					// uses InternationalizedOperation.
					string summary = string.Concat(new string[]
					{
						Header.VehicleData,
						StringResources.st(-495377346),
						Header.EcuData,
						!string.IsNullOrEmpty(Header.McuData) ? string.Concat(StringResources.st(-495377357), Header.McuData) : string.Empty,
						StringResources.st(-495377346),
						Header.Operation,
						StringResources.st(-495377346),
						Panel.CurrentProtocol.Method.Name
					});
					OperationPanel.ctq.Log(LogLevel.Info, summary);
					// The underline is as long as the summary, so a 30-character summary gets 30
					// '=' characters.
					OperationPanel.ctq.Log(LogLevel.Info, new string('=', summary.Length));

					run = new Run(DateTime.Now.ToString());
					run.Foreground = Panel.TryFindResource(StringResources.st(-495349626)) as Brush ?? Brushes.Black;
					paragraph.Inlines.Add(run);
					paragraph.Inlines.Add(new LineBreak());
					OperationPanel.ctq.Log(LogLevel.Info, DateTime.Now.ToString());
				}
				Panel.OutputBox.ScrollToEnd();
			}
		}

		private sealed class LinkWriter
		{
			public OperationPanel Panel;

			public string Url;

			public string Label;

			public bool UseInternalNavigation;

			internal void AppendLink()
			{
				Paragraph paragraph = Panel.OutputBox.Document.Blocks.LastBlock as Paragraph;
				if (paragraph == null)
				{
					OperationPanel.csp.Warn(StringResources.st(-495377404));
					return;
				}

				// An invalid URL still produces a hyperlink showing the label, but it is disabled
				// and has no handler. The failure is logged and sent as telemetry.
				bool isValid = Uri.TryCreate(Url, UriKind.RelativeOrAbsolute, out Uri uri);
				Hyperlink link = new Hyperlink();
				link.IsEnabled = isValid;
				link.Inlines.Add(Label);
				if (isValid)
				{
					link.NavigateUri = uri;
					if (UseInternalNavigation)
					{
						// Each handler is created once and cached in a static field, so every link
						// shares the same delegate instance.
						link.RequestNavigate += LinkHandlers.OpenLinkHandler ?? (LinkHandlers.OpenLinkHandler = new RequestNavigateEventHandler(LinkHandlers.Shared.OpenLinkInApp));
					}
					else
					{
						link.RequestNavigate += LinkHandlers.OpenShellHandler ?? (LinkHandlers.OpenShellHandler = new RequestNavigateEventHandler(LinkHandlers.Shared.OpenLinkInShell));
					}
				}
				else
				{
					OperationPanel.csp.Warn(StringResources.st(-495377200), Url);
					Panel.MiddleWareProxy.SendTelemetry(string.Format(StringResources.st(-495377200), Url), null, true);
				}
				paragraph.Inlines.Add(link);
				// The "\r" run ends the line after the link, and the export keeps it as a line
				// end.
				paragraph.Inlines.Add("\r");
				Panel.OutputBox.ScrollToEnd();
				OperationPanel.ctq.Log(LogLevel.Info, Url);
			}
		}

		private sealed class MessageWriter
		{
			public string Message;

			public OperationPanel Panel;

			public bool AddLineBreak;

			public ProgressType Progress;

			public string LogMessage;

			internal void AppendCompatibleButton()
			{
				ResultButtonHandler handler = new ResultButtonHandler();
				handler.Owner = this;
				// The cts marker is removed first, so a message holding only the marker counts as
				// empty. In that case no button is added and only telemetry is sent.
				Message = Message.Replace(OperationPanel.cts, string.Empty);
				Paragraph paragraph = Panel.OutputBox.Document.Blocks.LastBlock as Paragraph;
				if (paragraph == null)
				{
					OperationPanel.csp.Warn(StringResources.st(-495377226));
					return;
				}

				handler.Text = Message;
				if (string.IsNullOrEmpty(handler.Text.Trim()))
				{
					string telemetry = JSONTelemetryMsg.eef(StringResources.st(-495377065), StringResources.st(-495377119));
					Panel.MiddleWareProxy.SendTelemetry(Panel.CurrentProtocol, string.Empty, telemetry, null, true);
				}
				else
				{
					handler.Button = new DynamicColorButton(Britetec.Properties.Resources.CompatibleProtocolsBtn, Panel.CurrentProtocol);
					handler.Button.bbo(new RoutedEventHandler(handler.OnResultButtonClick));
					paragraph.Inlines.Add(handler.Button);
					paragraph.Inlines.Add("\r");
					Panel.MiddleWareProxy.SendTelemetry(handler.Button.bbj, string.Empty, string.Format(StringResources.st(-495377147), handler.Text), null, true);
				}
				Panel.OutputBox.ScrollToEnd();
			}

			internal void AppendProgressMessage()
			{
				// Setting range.Text replaces everything from the returned pointer to the end of
				// the document, so text after that pointer is overwritten, not appended to. With
				// an empty Message and no line break the existing text stays and only the styling
				// below is applied to it.
				TextRange range = new TextRange(Panel.cvb(OperationPanel.ctr, Message), Panel.OutputBox.Document.ContentEnd);
				if (!string.IsNullOrEmpty(Message))
				{
					range.Text = Message;
				}
				if (AddLineBreak)
				{
					range.Text += "\r";
				}

				if (VINHelper.IsValid(Message))
				{
					Panel.VIN = VINHelper.ExtractSegment(Message);
				}

				if (SwIdHelper.efv(Message))
				{
					int index = SwIdHelper.epf(Message);
					string swId = SwIdHelper.epg(Message);
					if (index >= 0 && !string.IsNullOrEmpty(swId))
					{
						// A repeated index overwrites the ID stored for it, so each index keeps
						// one entry. SW_ID is rebuilt from all stored values on every match.
						Panel.cue[index] = swId;
						Panel.SW_ID = string.Join(StringResources.st(-495331349), Panel.cue.Values);
					}
				}

				LogLevel level = LogLevel.Info;
				Brush brush = null;
				// Info, Highlight and Success keep LogLevel.Info. A value not listed leaves the
				// range's style unchanged and still logs at Info. Missing theme resources fall
				// back to fixed brushes.
				switch (Progress)
				{
					case ProgressType.Debug:
						level = LogLevel.Debug;
						brush = Panel.TryFindResource(StringResources.st(-495377325)) as Brush ?? Brushes.Black;
						range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
						range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
						range.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Italic);
						break;
					case ProgressType.Info:
						brush = Panel.TryFindResource(StringResources.st(-495377325)) as Brush ?? Brushes.Black;
						range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
						range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Normal);
						range.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
						break;
					case ProgressType.Highlight:
						brush = Panel.TryFindResource(StringResources.st(-495376908)) as Brush ?? Brushes.Blue;
						range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
						range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
						range.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
						break;
					case ProgressType.Error:
						level = LogLevel.Error;
						brush = Panel.TryFindResource(StringResources.st(-495376935)) as Brush ?? Brushes.Red;
						range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
						range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
						range.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
						break;
					case ProgressType.Warning:
						level = LogLevel.Warn;
						brush = Panel.TryFindResource(StringResources.st(-495376966)) as Brush ?? Brushes.Orange;
						range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
						range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
						range.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Italic);
						break;
					case ProgressType.Success:
						brush = Panel.TryFindResource(StringResources.st(-495376999)) as Brush ?? Brushes.Green;
						range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
						range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Bold);
						range.ApplyPropertyValue(TextElement.FontStyleProperty, FontStyles.Normal);
						break;
				}

				// Only LogMessage reaches the file log, while Message is what is shown. An empty
				// LogMessage logs nothing.
				if (!string.IsNullOrEmpty(LogMessage))
				{
					OperationPanel.ctq.Log(level, LogMessage);
				}
				Panel.OutputBox.ScrollToEnd();
			}
		}

		private sealed class ResultButtonHandler
		{
			public string Text;

			public DynamicColorButton Button;

			public MessageWriter Owner;

			internal void OnResultButtonClick(object sender, RoutedEventArgs e)
			{
				Owner.Panel.OwnerWindow.cdx.dno.Text = Text;
				// The opacity stays at 0 from here until one of the two exits below restores it to
				// 1.
				Owner.Panel.OwnerWindow.cdx.dno.Opacity = 0;
				Owner.Panel.OwnerWindow.ccx.dpi();
				Owner.Panel.OwnerWindow.cdx.dnu();

				Dictionary<string, string> properties = new Dictionary<string, string>
				{
					{ StringResources.st(-495376776), Owner.Panel.OwnerWindow.ccx.ResultCount.ToString() }
				};
				// The result count is reported before the zero check, so empty results are
				// recorded too.
				string telemetry = JSONTelemetryMsg.eef(StringResources.st(-495377065), StringResources.st(-495376820), properties);
				Owner.Panel.MiddleWareProxy.SendTelemetry(Button.bbj, string.Empty, telemetry, null, true);

				if (Owner.Panel.OwnerWindow.ccx.ResultCount == 0)
				{
					Owner.Panel.OwnerWindow.cdx.dno.Opacity = 1;
					Owner.Panel.OwnerWindow.ccx.dpj();
					ATMessageBox.dyb(Owner.Panel.Dispatcher,
						string.Format(Britetec.Properties.Resources.NotSupportedGenericMessage, Button.bbj.Ecu.IsTCU ? StringResources.st(-495348748) : StringResources.st(-495348754)),
						MessageBoxButton.OK);
					return;
				}

				Owner.Panel.OwnerWindow.cdx.dnv();
				Owner.Panel.OwnerWindow.cdx.dno.Opacity = 1;
				Owner.Panel.OwnerWindow.ccx.dow = true;
				Owner.Panel.OwnerWindow.ccx.dox = Button.bbj;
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
