/*
 * Names the two sides a security provider takes when initializing a stream.
 */
namespace AutoLoader
{
    public enum ALSecurityRole
    {
        ALSecurityRoleServer,
        ALSecurityRoleClient
    }
}
