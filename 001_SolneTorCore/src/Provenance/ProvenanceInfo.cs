/*
 * Immutable provenance record holding template, user, timestamp and SolneTor version; only the
 * user name can be null.
 */
using System;

namespace SolneTor.Core.Provenance;

public sealed record ProvenanceInfo(
    string TemplateId,
    string TemplateName,
    string TemplateVersion,
    string GeneratedByUserId,
    string? GeneratedByUserName,
    DateTime GeneratedUtc,
    string SolneTorVersion);
