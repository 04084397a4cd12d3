using System;
using System.Reflection;
using Xunit;

public class LauncherTests
{
    [Fact]
    public void PlainRefusesNonLocalAndAmbiguousPaths()
    {
        MethodInfo plain = Type.GetType("IconFactoryLauncher, IconFactoryLauncher", true).GetMethod("Plain", BindingFlags.NonPublic | BindingFlags.Static);
        Action<string, string> refused = (path, message) =>
        {
            TargetInvocationException ex = Assert.Throws<TargetInvocationException>(() => plain.Invoke(null, new object[] { path }));
            Assert.IsType<InvalidOperationException>(ex.InnerException);
            Assert.Equal(message, ex.InnerException.Message);
        };
        refused(@"\\server\share", "Local path required");
        refused(@"dir\file", "Local path required");
        refused(@"C:\dir\file:stream", "Local path required");
        refused(@"C:\a\..\b", "Ambiguous path");
        refused(@"C:\a\.\b", "Ambiguous path");
        refused(@"C:\dir.", "Ambiguous path");
        refused(@"C:\dir ", "Ambiguous path");
    }
}
