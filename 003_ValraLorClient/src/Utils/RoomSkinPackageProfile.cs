/*
 * Describes a room skin package by id, name, byte length and SHA-256 hash.
 */
namespace ValraLor.Client.Utils;

internal sealed record RoomSkinPackageProfile(
    string Id,
    string Name,
    long Length,
    string Sha256);
