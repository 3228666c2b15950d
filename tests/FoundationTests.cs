using System;
using Xunit;

namespace Brivaza.Tests
{
    public class FoundationTests
    {
        [Fact]
        public void Placeholder() { Assert.True(OptionsForm.IsWeak("password1")); }
    }
}
