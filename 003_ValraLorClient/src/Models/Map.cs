/*
 * Client-side map type that adds nothing to MapDto's fields or behaviour.
 */
namespace ValraLor.Client.Models;

public sealed class Map : MapDto
{
}
