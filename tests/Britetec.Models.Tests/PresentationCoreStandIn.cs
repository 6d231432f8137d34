// Stands in for WPF's PresentationCore, which Mono lacks. ATBrand, ATModel and ATSlaveFile have
// fields of type BitmapSource or ImageSource, so Mono must find these types to load those classes;
// a test class calls PresentationCoreStandIn.Use() before it reads a catalogue (the Hardware and the
// desktop program tests build this file too).
using System;
using System.Reflection;

namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
        public bool CanFreeze => false;

        public void Freeze()
        {
        }
    }
}

namespace Britetec.Models.Tests
{
    internal static class PresentationCoreStandIn
    {
        static PresentationCoreStandIn()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                new AssemblyName(args.Name).Name == "PresentationCore" ? typeof(PresentationCoreStandIn).Assembly : null;
        }

        internal static void Use()
        {
        }
    }
}
