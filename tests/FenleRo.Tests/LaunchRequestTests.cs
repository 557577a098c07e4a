using FenleRo.RustDeskLauncher;
using Xunit;

namespace FenleRo.Tests;

public class LaunchRequestTests
{
    [Fact]
    public void LinkWithAllValuesIsDecoded()
    {
        var request = LaunchRequest.FromArgs(["galrotor-rustdesk://connect?id=123%20456%20789&server=rd.example.test&relay=relay.example.test&key=abc%3D&consultant_name=Jan%20Kowalski"]);

        Assert.Equal(new LaunchRequest("123 456 789", "rd.example.test", "relay.example.test", "abc=", "Jan Kowalski"), request);
    }

    [Theory]
    [InlineData("galrotor-rustdesk://connect?remote_id=42&host=h.test&relay_server=r.test&key=k&consultantName=Ala")]
    [InlineData("GALROTOR-RUSTDESK://connect?remoteId=42&host=h.test&relayServer=r.test&key=k&consultantName=Ala")]
    public void OtherSpellingsAreAccepted(string link)
    {
        Assert.Equal(new LaunchRequest("42", "h.test", "r.test", "k", "Ala"), LaunchRequest.FromArgs([link]));
    }

    [Fact]
    public void PlusIsSpaceAndEscapedReservedCharactersStayInTheirValue()
    {
        var request = LaunchRequest.FromArgs(["galrotor-rustdesk://connect?id=+42+&key=a%2Bb%26c%3Dd&consultant_name=Jan+Kowalski"]);

        Assert.Equal("42", request!.RemoteId);
        Assert.Equal("a+b&c=d", request.Key);
        Assert.Equal("Jan Kowalski", request.ConsultantName);
    }

    [Theory]
    [InlineData("galrotor-rustdesk://connect?server=rd.example.test&id=%20")]
    [InlineData("rustdesk://connect?id=123456789")]
    [InlineData("")]
    [InlineData]
    public void MissingIdOtherSchemeOrNoArgumentGiveNull(params string[] args)
    {
        Assert.Null(LaunchRequest.FromArgs(args));
    }
}
