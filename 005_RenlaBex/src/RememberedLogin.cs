/*
 * A login pair whose ToString hides both the username and the password.
 */
namespace RenlaBex;

public sealed record RememberedLogin(string Username, string Password)
{
    public override string ToString() => "RememberedLogin { protected credentials }";
}
