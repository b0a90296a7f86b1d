using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace WelriLix.Data
{
    /// <summary>One race day. Exactly one event is active at a time.</summary>
    public class EventEntity
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Venue { get; set; } = string.Empty;
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string Notes { get; set; } = string.Empty;
        /// <summary>
        /// Several events can hold rows at once, so queries that need "the current event" go by
        /// this flag rather than by date.
        /// </summary>
        public bool IsActive { get; set; }
        public bool IsArchived { get; set; }
        public string LandavelEventId { get; set; } = string.Empty;
        /// <summary>Cloud event key linked to this event. Empty = local-only.</summary>
        public string CloudEventId { get; set; } = string.Empty;
        public bool AllowOnlineRegistration { get; set; }
        public DateTime? RegistrationOpensAt { get; set; }
        public DateTime? RegistrationClosesAt { get; set; }
        public int? EntryLimit { get; set; }
        public int? PerClassEntryLimit { get; set; }
        /// <summary>Comma-separated class ids offered online; empty = every class.</summary>
        public string RegistrationClassIds { get; set; } = string.Empty;
        public bool ShowEntryList { get; set; } = true;
        public string RegistrationFieldsJson { get; set; } = string.Empty;
        public bool RegistrationLive { get; set; }
        public string RegistrationUrl { get; set; } = string.Empty;
        public string RegistrationNotice { get; set; } = string.Empty;
        public DateTime? CloudPublishedAtUtc { get; set; }
        /// <summary>
        /// Local time from DateTime.Now, unlike the fields whose names end in Utc.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    /// <summary>A racing class. Deleted classes stay as rows (IsDeleted) and are filtered out of queries.</summary>
    public class ClassEntity
    {
        /// <summary>
        /// The prefix is compared case-insensitively on parsing, so "c12" reads back as class 12 as
        /// well as "C12".
        /// </summary>
        private const string CloudClassCodePrefix = "C";

        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public decimal MinET { get; set; }
        public decimal MaxET { get; set; }
        /// <summary>
        /// Feet, the unit SetRaceLengthForAllClasses sends as its "feet" query value; 1320 feet is
        /// a quarter mile.
        /// </summary>
        public int RaceLength { get; set; } = 1320;
        public bool Crosstalk { get; set; }
        public string TreeType { get; set; } = string.Empty;
        public string LadderSeed { get; set; } = string.Empty;
        public string MaxLosses { get; set; } = string.Empty;
        public string QuickType { get; set; } = string.Empty;
        public string CSelimType { get; set; } = string.Empty;
        public string ClassIndex { get; set; } = string.Empty;
        public string LadderSort { get; set; } = string.Empty;
        public string AutostartType { get; set; } = string.Empty;
        public string AutostartSTG { get; set; } = string.Empty;
        public string AutostartGO { get; set; } = string.Empty;
        public string AutostartOUT { get; set; } = string.Empty;
        public int ChicagoRounds { get; set; } = 3;
        public string LandavelClassId { get; set; } = string.Empty;
        /// <summary>
        /// Rows are kept so results, registrations and brackets that still point at this class keep
        /// a valid ClassId.
        /// </summary>
        public bool IsDeleted { get; set; }
        public DateTime CreatedAt { get; set; }

        /// <summary>The code this class is published under for online registration.</summary>
        [NotMapped]
        public string CloudClassCode => CloudClassCodePrefix + Id;

        /// <summary>Reads the local class id back out of a <see cref="CloudClassCode"/>.</summary>
        public static bool TryParseCloudClassCode(string? code, out int classId)
        {
            // Set first because an out parameter must be assigned on every path, including a null
            // or wrongly prefixed code.
            classId = 0;
            // "C" alone fails because the empty remainder does not parse, and "C-3" or "C0" fails
            // the positive check. When the parse succeeds but the value is zero or negative,
            // classId keeps that value even though the result is false, so read classId only after
            // a true result.
            return code != null && code.StartsWith(CloudClassCodePrefix, StringComparison.OrdinalIgnoreCase)
                && int.TryParse(code.AsSpan(CloudClassCodePrefix.Length), out classId) && classId > 0;
        }
    }

    public class DriverEntity
    {
        public int Id { get; set; }
        public string Number { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Nullable, so a driver can exist without a home class; the class for an event comes from
        /// the registration.
        /// </summary>
        public int? ClassId { get; set; }
        public ClassEntity? Class { get; set; }
        /// <summary>
        /// The driver's own dial-in. The per-event value lives on RegistrationEntity.DialIn and may
        /// differ from it.
        /// </summary>
        public decimal DialIn { get; set; }
        public string? PhotoPath { get; set; }
        public string LandavelMembershipNumber { get; set; } = string.Empty;
        public string LandavelDriverId { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public bool IsActive { get; set; } = true;
        public bool IsPointsEligible { get; set; } = true;
        public bool IsDeleted { get; set; }
        public string Custom1 { get; set; } = string.Empty;
        public string Custom2 { get; set; } = string.Empty;
        public string Custom3 { get; set; } = string.Empty;
        public string Custom4 { get; set; } = string.Empty;
        public string Custom5 { get; set; } = string.Empty;
        public string Custom6 { get; set; } = string.Empty;
        public string Custom7 { get; set; } = string.Empty;
        public string Custom8 { get; set; } = string.Empty;
        public string Custom9 { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>A driver entered in a class at an event, with the dial-in for that event.</summary>
    public class RegistrationEntity
    {
        public int Id { get; set; }
        public int EventId { get; set; }
        public EventEntity? Event { get; set; }
        public int DriverId { get; set; }
        public DriverEntity? Driver { get; set; }
        public int ClassId { get; set; }
        public ClassEntity? Class { get; set; }
        /// <summary>
        /// Dial-in for this event only; changing it leaves DriverEntity.DialIn as it was.
        /// </summary>
        public decimal DialIn { get; set; }
        public DateTime RegisteredAt { get; set; }
        /// <summary>
        /// Null means no override is set for this entry.
        /// </summary>
        public int? QualifyingRankOverride { get; set; }
        public string QualifyingRankNote { get; set; } = string.Empty;
        /// <summary>
        /// Nullable because most registrations are made locally and never came from an online
        /// entry.
        /// </summary>
        public int? PreRegistrationId { get; set; }
        public bool IsActive { get; set; } = true;
        public bool IsCheckedIn { get; set; }
    }

    /// <summary>An entry submitted online, held here until it is promoted to a registration or rejected.</summary>
    public class PreRegistrationEntity
    {
        public int Id { get; set; }
        /// <summary>
        /// Acknowledgement goes by this Guid, not by Id; GetUnackedPreRegistrationIds and
        /// MarkPreRegistrationsAcked both take Guids.
        /// </summary>
        public Guid CloudRegistrationId { get; set; }
        public int EventId { get; set; }
        public EventEntity? Event { get; set; }
        public string ClientEventId { get; set; } = string.Empty;
        public string ConfirmationCode { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public string VehicleNumber { get; set; } = string.Empty;
        /// <summary>
        /// Kept as submitted text next to the nullable ClassId, so the entry still shows its class
        /// when no local class is linked.
        /// </summary>
        public string ClassCode { get; set; } = string.Empty;
        public string ClassName { get; set; } = string.Empty;
        public int? ClassId { get; set; }
        public ClassEntity? Class { get; set; }
        public string Email { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string ExtrasJson { get; set; } = string.Empty;
        public DateTime SubmittedAt { get; set; }
        public DateTime ReceivedAt { get; set; }
        public DateTime? AckedAtUtc { get; set; }
        /// <summary>
        /// IsPending reads only this field and IsRejected, so PromotedAt alone does not take an
        /// entry out of the pending list.
        /// </summary>
        public int? PromotedRegistrationId { get; set; }
        public int? PromotedDriverId { get; set; }
        public DateTime? PromotedAt { get; set; }
        public bool IsRejected { get; set; }
        public string RejectReason { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;

        /// <summary>
        /// Trim drops the separating space when one name part is empty: "Ann" with an empty last
        /// name gives "Ann", and two empty parts give "".
        /// </summary>
        [NotMapped]
        public string DisplayName => $"{FirstName} {LastName}".Trim();

        /// <summary>Neither signed in nor turned away yet.</summary>
        [NotMapped]
        public bool IsPending => PromotedRegistrationId == null && !IsRejected;
    }

    /// <summary>One lane pair of one run.</summary>
    public class ResultEntity
    {
        public int Id { get; set; }
        public int EventId { get; set; }
        public EventEntity? Event { get; set; }
        public int? DriverId { get; set; }
        public DriverEntity? Driver { get; set; }
        public int? ClassId { get; set; }
        public ClassEntity? Class { get; set; }
        public string Mode { get; set; } = string.Empty;
        /// <summary>
        /// Each row records a single lane. The two lanes of a run are separate rows, saved together
        /// by SaveResultPair and linked through PairedResultId.
        /// </summary>
        public string Lane { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;
        public string CarNumber { get; set; } = string.Empty;
        public string ClassName { get; set; } = string.Empty;
        public int? RoundNumber { get; set; }
        public decimal? DialIn { get; set; }
        public decimal? RT { get; set; }
        public decimal? ET { get; set; }
        public decimal? Speed { get; set; }
        public decimal? Ft60 { get; set; }
        public decimal? Ft330 { get; set; }
        public decimal? Ft660 { get; set; }
        public decimal? Speed660 { get; set; }
        public decimal? Ft1000 { get; set; }
        public decimal? Speed1000 { get; set; }
        public bool RedLight { get; set; }
        public bool Breakout { get; set; }
        public string WinLoss { get; set; } = string.Empty;
        public string Margin { get; set; } = string.Empty;
        public string Comment { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; }
        public int? PairedResultId { get; set; }
        public bool IsAccepted { get; set; }
        public DateTime? AcceptedAt { get; set; }
        public bool IsVoided { get; set; }
        public string? VoidReason { get; set; }
        /// <summary>
        /// Set when a voided run names its replacement; VoidResult's correctionResultId is
        /// optional, so this can stay null on a voided row.
        /// </summary>
        public int? VoidedByResultId { get; set; }
        public bool IsDisqualified { get; set; }
        public string DqReason { get; set; } = string.Empty;
        public DateTime? DqAt { get; set; }
    }

    public class DqReasonEntity
    {
        public int Id { get; set; }
        public string Text { get; set; } = string.Empty;
        public int DisplayOrder { get; set; }
        public bool IsActive { get; set; } = true;
    }

    /// <summary>One row of an event's staging queue.</summary>
    public class StagingSlotEntity
    {
        public int Id { get; set; }
        public int EventId { get; set; }
        /// <summary>
        /// The client's ReplaceStagingQueue numbers slots 1, 2, 3… in list order with no gaps.
        /// </summary>
        public int SlotNumber { get; set; }
        public int? ClassId { get; set; }
        public ClassEntity? Class { get; set; }
        public int? LeftDriverId { get; set; }
        public DriverEntity? LeftDriver { get; set; }
        public int? RightDriverId { get; set; }
        public DriverEntity? RightDriver { get; set; }
        /// <summary>
        /// Not nullable, so an empty lane still carries a dial-in value; read it together with
        /// LeftDriverId.
        /// </summary>
        public decimal LeftDialIn { get; set; }
        public decimal RightDialIn { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public class RoleEntity
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool IsBuiltIn { get; set; }
        /// <summary>
        /// Each row grants one screen; GetRoleScreenKeys returns these keys as a set.
        /// </summary>
        public List<RolePermissionEntity> Permissions { get; set; } = new();
    }

    public class RolePermissionEntity
    {
        public int Id { get; set; }
        public int RoleId { get; set; }
        public string ScreenKey { get; set; } = string.Empty;
    }

    public class UserEntity
    {
        public int Id { get; set; }
        public string Username { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        /// <summary>
        /// Only the hash is stored. Authenticate and the password members take plain text, and the
        /// hash is made by the implementation.
        /// </summary>
        public string PasswordHash { get; set; } = string.Empty;
        public int RoleId { get; set; }
        public RoleEntity? Role { get; set; }
        public bool IsActive { get; set; } = true;
        public bool MustChangePassword { get; set; }
        public bool IsBuiltIn { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? LastLoginAt { get; set; }
    }

    public class PrinterEntity
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        /// <summary>USB (Windows printer name), Serial (COM port) or Network (host[:port]).</summary>
        public string ConnectionType { get; set; } = "USB";
        public string Address { get; set; } = string.Empty;
        public bool IsEnabled { get; set; } = true;
        public int LineFeedCount { get; set; } = 3;
        public bool SeparateLanes { get; set; }
        public int Copies { get; set; } = 1;
        public bool CutPaper { get; set; } = true;
        public int Baud { get; set; } = 9600;
        public bool PrintOnEveryRun { get; set; } = true;
    }

    /// <summary>An elimination bracket, or a saved ladder (BracketType "Ladder" with its state as JSON).</summary>
    public class BracketEntity
    {
        public int Id { get; set; }
        public int EventId { get; set; }
        public EventEntity? Event { get; set; }
        public int ClassId { get; set; }
        public ClassEntity? Class { get; set; }
        /// <summary>
        /// The value "Ladder" marks a saved ladder, which keeps its state in StateJson and is read
        /// through the ladder bracket members.
        /// </summary>
        public string BracketType { get; set; } = string.Empty;
        public int BracketSize { get; set; }
        public string Name { get; set; } = string.Empty;
        public string StateJson { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// Elimination brackets use these pairings; a saved ladder keeps its state in StateJson
        /// instead.
        /// </summary>
        public List<BracketPairingEntity> Pairings { get; set; } = new();
    }

    public class BracketPairingEntity
    {
        public int Id { get; set; }
        public int BracketId { get; set; }
        public int Round { get; set; }
        public int Position { get; set; }
        public int? Driver1Id { get; set; }
        public DriverEntity? Driver1 { get; set; }
        public int? Driver2Id { get; set; }
        public DriverEntity? Driver2 { get; set; }
        public int? WinnerId { get; set; }
        public DriverEntity? Winner { get; set; }
    }

    public class ConfigEntry
    {
        public int Id { get; set; }
        /// <summary>
        /// The lookup key for GetConfig and SetConfig.
        /// </summary>
        public string Key { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
        public string? Description { get; set; }
    }

    public class AuditEntry
    {
        public int Id { get; set; }
        public DateTime Timestamp { get; set; }
        public string Category { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        public string? EntityType { get; set; }
        public int? EntityId { get; set; }
        public string? Details { get; set; }
        public string? OldValues { get; set; }
        public string? NewValues { get; set; }
        /// <summary>
        /// A string, matching IDataService.CurrentUser rather than a UserEntity id.
        /// </summary>
        public string? UserId { get; set; }
    }
}
