/*
 * Plain data holder for a clan; unlike the neighbouring models, its properties carry no JSON name
 * attributes.
 */
using System;

namespace EvsaZo.Models;

public class Clan
{
    public string Id { get; set; } = string.Empty;
    public string ShortName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string CreatedUserId { get; set; } = string.Empty;
    public string? PicUrl { get; set; }
    public DateTime CreatedAt { get; set; }
}
