/*
 * Builds an Image that shows the pictogram of a given ATMethod and keeps that method so it can be
 * handed back later. The constructor converts the method's Picto with
 * StringDictionaryEntryToLogoConverter. If conversion throws, it falls back to an application
 * resource, then records whatever source it ends with. Method returns the method only while the
 * image still shows that recorded source.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using NLog;
using Britetec.Models;
using Britetec.Exceptions;
using Britetec.Tools;

namespace Britetec
{
    public sealed partial class ATMethodImage : Image
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private ATMethod currentMethod;
        private ImageSource logoSource = null;

        public ATMethodImage(ATMethod method)
        {
            InitializeComponent();
            if (method == null)
            {
                throw new ArgumentNullException(StringResources.GetString(-495321311));
            }

            currentMethod = method;
            StringDictionaryEntryToLogoConverter converter = new StringDictionaryEntryToLogoConverter();

            try
            {
                // The as cast yields null when the converter returns something other than an
                // ImageSource, and that is not treated as a failure.
                logoSource = converter.Convert(currentMethod.Picto, null, null, null) as ImageSource;
            }
            catch (Exception ex)
            {
                logger.Error(ex, StringResources.GetString(-495321298));
                // TryFindResource returns null when the key is missing, which leaves the image
                // with no source.
                logoSource = Application.Current.TryFindResource(StringResources.GetString(-495321101)) as ImageSource;
            }

            Source = logoSource;

            if (!IsInvariantValid())
            {
                throw new FailureException();
            }
        }

        public ATMethod Method
        {
            get
            {
                if (!IsInvariantValid())
                {
                    throw new FailureException();
                }

                return currentMethod;
            }
        }

        private bool IsInvariantValid()
        {
            // Compares references: once any other ImageSource is assigned to Source after
            // construction, Method throws FailureException.
            if (Source != logoSource)
            {
                return false;
            }

            return true;
        }
    }
}
