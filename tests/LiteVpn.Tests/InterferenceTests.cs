/*
 * Checks that ServiceControl.Explain turns code 5 into its Russian message, gives some text for an
 * unknown code and returns empty for zero.
 */
using LiteVpn.Core;
using Xunit;

namespace LiteVpn.Tests;

public class InterferenceTests
{
    [Fact]
    public void ServiceStopErrorsAreExplainedToTheUser()
    {
        Assert.Equal("недостаточно прав — перезапустите «Луч» от имени администратора", ServiceControl.Explain(5));
        Assert.False(string.IsNullOrWhiteSpace(ServiceControl.Explain(1234)));
        Assert.Equal("", ServiceControl.Explain(0));
    }
}
