/*
 * Immutable name and email pair that Repository reads from the Git configuration to sign commits
 * and pulls.
 */
namespace Almeto.Transporter
{
    public readonly struct GitUser
    {
        public GitUser(string name, string email)
        {
            Name = name;
            Email = email;
        }

        public string Name { get; }

        public string Email { get; }
    }
}
