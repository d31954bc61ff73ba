/*
 * Two editions, Local and Cloud; an unset Edition value means Local.
 */
namespace Norvalix.Api.Options;

public enum Edition
{
    Local,
    Cloud,
}
