using System.ComponentModel.DataAnnotations;

namespace Norvalix.Api.Contracts;

/// <summary>Create-subfolder request from the folder picker. Parent is the folder currently browsed; Name is the leaf to create beneath it.</summary>
public sealed record CreateFolderRequest(
    [Required, StringLength(400)] string Parent,
    [Required, StringLength(120)] string Name);
