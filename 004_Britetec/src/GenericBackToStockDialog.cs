using Britetec.Controllers;
using Britetec.Exceptions;
using Britetec.Models;
using System;
using System.Windows;

namespace Britetec
{
	/// <summary>
	/// Logique d'interaction pour GenericBackToStockDialog.xaml
	/// </summary>
	public sealed partial class GenericBackToStockDialog : AbstractBackToStockDialog
	{
		private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

		public static readonly DependencyProperty VrIdProperty = DependencyProperty.Register("VrId", typeof(ATVrId), typeof(GenericBackToStockDialog));

		public GenericBackToStockDialog(ATVrId id) : base(false)
		{
			// A null id is rejected here because GetSelectedValue and the XAML binding on VrId.Id
			// both dereference it.
			VrId = id ?? throw new Exception(Properties.Resources.InternalError);
			// The dialog is its own DataContext, so the XAML's VrId.Id binding resolves against
			// this instance.
			DataContext = this;
			InitializeComponent();
		}

		public ATVrId VrId
		{
			get
			{
				return (ATVrId)GetValue(VrIdProperty);
			}
			set
			{
				SetValue(VrIdProperty, value);
			}
		}

		public override object GetSelectedValue()
		{
			return VrId.Id.ToString();
		}
	}
}
