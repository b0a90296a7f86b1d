using System;
using System.Collections.Generic;
using WelriLix.Models;

namespace WelriLix.Data
{
    /// <summary>
    /// The program's data surface. <see cref="DatabaseService"/> serves it from the local database
    /// (master, quick start); <see cref="RemoteDataService"/> from the master's data API (client).
    /// </summary>
    public interface IDataService
    {
        /// <summary>
        /// On a client this value travels with every request in the X-PELRITRA-User header.
        /// </summary>
        string? CurrentUser { get; set; }
        /// <summary>
        /// Hands out the EF context itself, which only a process with the local database can serve;
        /// RemoteDataService throws NotSupportedException here.
        /// </summary>
        PelritraDbContext GetContext();
        /// <summary>
        /// Has nothing to reset on a client, where it returns without doing anything.
        /// </summary>
        void ResetContext();

        List<EventEntity> GetEvents();
        /// <summary>
        /// Nullable: callers must handle there being no event to return.
        /// </summary>
        EventEntity? GetActiveEvent();
        EventEntity? GetEvent(int id);
        EventEntity CreateEvent(string name, string venue, DateTime startDate, DateTime? endDate = null);
        void DeleteEvent(int eventId);
        void SetActiveEvent(int eventId);
        void ArchiveEvent(int eventId);
        void UnarchiveEvent(int eventId);
        EventEntity? SaveEventRegistrationSettings(EventEntity settings);
        void SetEventCloudPublishState(int eventId, string cloudEventId, bool live, string url, string notice, DateTime? publishedAtUtc);

        List<ClassEntity> GetClasses();
        ClassEntity? GetClass(int id);
        ClassEntity CreateClass(ClassEntity cls);
        void UpdateClass(ClassEntity cls);
        void DeleteClass(int id);
        int SetRaceLengthForAllClasses(int raceLength);

        List<DriverEntity> GetDrivers();
        List<DriverEntity> GetDriversByClass(int classId);
        DriverEntity? GetDriver(int id);
        DriverEntity? FindDriverByLandavel(string membershipNumber);
        DriverEntity CreateDriver(DriverEntity driver);
        void UpdateDriver(DriverEntity driver);
        void DeleteDriver(int id);

        List<RegistrationEntity> GetRegistrations(int eventId);
        RegistrationEntity Register(int eventId, int driverId, int classId, decimal dialIn);
        /// <summary>
        /// Returns how many entries were actually added. Drivers already in the class are skipped
        /// and not counted.
        /// </summary>
        int RegisterMany(int eventId, int classId, IReadOnlyList<(int driverId, decimal dialIn)> entries);
        void Unregister(int registrationId);

        List<PreRegistrationEntity> GetPreRegistrations(int? eventId = null, bool pendingOnly = false);
        PreRegistrationEntity? GetPreRegistration(int id);
        bool AddPreRegistration(PreRegistrationEntity entry);
        /// <summary>
        /// Ids are CloudRegistrationId values, not local row ids.
        /// </summary>
        List<Guid> GetUnackedPreRegistrationIds();
        int MarkPreRegistrationsAcked(IReadOnlyList<Guid> cloudRegistrationIds);
        /// <summary>
        /// Dial-in is supplied only here, because a pre-registration carries no dial-in; classId
        /// may also differ from the class chosen online.
        /// </summary>
        RegistrationEntity? PromotePreRegistration(int preRegistrationId, int classId, decimal dialIn, int? driverId = null);
        void RejectPreRegistration(int preRegistrationId, string reason);

        /// <summary>
        /// Disqualified results are left out unless includeDisqualified is true.
        /// </summary>
        List<ResultEntity> GetResults(int eventId, string? mode = null, int? classId = null, bool includeDisqualified = false);
        List<ResultEntity> GetDriverResults(int driverId, int? eventId = null);
        List<(ResultEntity Left, ResultEntity Right)> GetRunHistory(int? eventId = null, DateTime? from = null, DateTime? to = null,
            string? mode = null, int? classId = null, string? driverNameSubstring = null);
        (ResultEntity Left, ResultEntity Right) GetRunPair(int resultId);
        ResultEntity SaveResult(ResultEntity result);
        (ResultEntity Left, ResultEntity Right) SaveResultPair(ResultEntity left, ResultEntity right);
        void AcceptResult(int resultId);
        /// <summary>
        /// correctionResultId is optional; a run can be voided without naming the run that replaces
        /// it.
        /// </summary>
        void VoidResult(int resultId, string reason, int? correctionResultId = null);
        void DisqualifyResult(int resultId, string reason);
        void UndisqualifyResult(int resultId);
        void UpdateResultComment(int resultId, string comment);

        List<DqReasonEntity> GetDqReasons(bool activeOnly = true);
        DqReasonEntity SaveDqReason(DqReasonEntity reason);
        void SaveDqReasons(IReadOnlyList<DqReasonEntity> reasons);
        void DeleteDqReason(int id);

        void SetQualifyingRankOverride(int registrationId, int? rank, string note);
        List<RegistrationEntity> GetQualifyingOverrides(int eventId, int? classId = null);

        List<UserEntity> GetUsers(bool activeOnly = false);
        UserEntity? GetUserByUsername(string username);
        UserEntity? Authenticate(string username, string password);
        UserEntity CreateUser(string username, string displayName, string password, int roleId, bool mustChangePassword);
        void UpdateUser(int userId, string displayName, int roleId, bool isActive);
        void ResetUserPassword(int userId, string newPassword, bool mustChangeOnNextLogin);
        bool ChangeOwnPassword(int userId, string oldPassword, string newPassword);
        void DeleteUser(int userId);
        List<RoleEntity> GetRoles();
        RoleEntity? GetRole(int roleId);
        RoleEntity CreateRole(string name, string description);
        void UpdateRole(int roleId, string name, string description);
        void DeleteRole(int roleId);
        void SetRolePermissions(int roleId, IEnumerable<string> screenKeys);
        HashSet<string> GetRoleScreenKeys(int roleId);

        List<StagingSlotEntity> GetStagingQueue(int eventId);
        void UpdateStagingSlot(StagingSlotEntity slot);
        void ClearStagingSlot(int slotId);
        /// <summary>
        /// Replaces every staging row of the event; a slot left out of the list does not survive.
        /// </summary>
        void ReplaceStagingQueue(int eventId, IReadOnlyList<StagingSlotEntity> slots);

        BracketEntity? GetBracket(int eventId, int classId);
        BracketEntity CreateBracket(BracketEntity bracket);
        void UpdatePairing(BracketPairingEntity pairing);
        int SaveLadderBracket(int? bracketId, int eventId, int classId, string name, int bracketSize, string stateJson);
        List<BracketEntity> GetSavedLadderBrackets(int? eventId = null, int? classId = null);
        BracketEntity? LoadLadderBracket(int bracketId);
        void DeleteLadderBracket(int bracketId);

        List<PrinterEntity> GetPrinters();
        List<PrinterEntity> GetEnabledPrinters();
        PrinterEntity AddPrinter(PrinterEntity printer);
        void UpdatePrinter(PrinterEntity printer);
        void DeletePrinter(int id);

        /// <summary>
        /// defaultValue is what the caller gets for an unset key; the client sends it to the master
        /// in the query.
        /// </summary>
        string GetConfig(string key, string defaultValue = "");
        void SetConfig(string key, string value, string description = "");
        AppConfiguration LoadConfiguration();
        void SaveConfiguration(AppConfiguration cfg);

        void Audit(string category, string action, string entityType, int? entityId, string details,
            string? oldValues = null, string? newValues = null, string? userId = null);
        List<AuditEntry> GetAuditLog(int count = 100, string? category = null);

        /// <summary>
        /// Nullable because a driver may have no ET to report.
        /// </summary>
        decimal? GetDriverBestET(int driverId);
        decimal? GetDriverBestQualifyingET(int driverId, int eventId);
        List<ResultEntity> GetDriverHistory(int driverId);
        (int Wins, int Losses) GetDriverRecord(int driverId, int eventId);
    }
}
