/*
 * One map version entry: the version string, its description and its update time.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace ValraLor.Client.Models;

public sealed class MapVer
{
    public string ver { get; set; } = string.Empty;
    public string description { get; set; } = string.Empty;
    public DateTime updateTime { get; set; }
}
