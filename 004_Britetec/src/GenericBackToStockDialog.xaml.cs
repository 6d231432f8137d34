/*
 * Back-to-stock dialog that binds to a given VR id and reports that id's Id, converted to a
 * string, as its result.
 */
using System;
using System.Windows;
using Britetec.Models;
using Britetec.Tools;

namespace Britetec
{
	public sealed partial class GenericBackToStockDialog : AbstractBackToStockDialog
	{
		#region Private constant members

		private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		#endregion Private constant members

		#region Public constructors

		public GenericBackToStockDialog(ATVrId vrId) : base(false)
		{
			// A null id throws before the data context is set and before InitializeComponent runs,
			// so the bindings never see a missing VrId.
			VrId = vrId ?? throw new Exception(am.st(-495330391));
			this.DataContext = this;
			InitializeComponent();
		}
		#endregion Public constructors

		#region Public members

		public static readonly DependencyProperty VrIdProperty = DependencyProperty.Register(am.st(-495351985),
			typeof(ATVrId),
			typeof(GenericBackToStockDialog));

		public ATVrId VrId
		{
			get { return (ATVrId)GetValue(VrIdProperty); }
			set { SetValue(VrIdProperty, value); }
		}

		public override object GetResult()
		{
			// The result is a string, not the ATVrId object itself.
			return VrId.Id.ToString();
		}
		#endregion Public members
	}
}
