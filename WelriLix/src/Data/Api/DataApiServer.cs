/*
 * Serves a JSON-over-HTTP data API. Handle takes an HttpListenerContext that has already been
 * received, along with its route, matches the normalized route against a fixed table, and forwards
 * the request to one DataReads or DataWrites call. Each handled request first takes a slot from a
 * shared semaphore. It then opens its own database context through the factory, tagged with the
 * caller named in a request header, and disposes that context before the response is written.
 * Query-string helpers turn missing or malformed parameters into defaults, and request bodies are
 * deserialized from JSON with the shared ApiJson options. Each path tries to end with one response
 * written and closed, and failures are logged and answered with a 500.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using WelriLix.Models;

namespace WelriLix.Data.Api
{
    /// <summary>
    /// Handle can run on several threads at once. The semaphore bounds how many run together, and
    /// each call builds its own context, so no database state is shared between calls.
    /// </summary>
    public sealed class DataApiServer
    {
        /// <summary>
        /// Used for a fresh context on every request; no context outlives the request that created
        /// it.
        /// </summary>
        private readonly PelritraDbContextFactory _factory;
        /// <summary>
        /// Counts free request slots. It starts full, so up to maxConcurrentRequests callers pass
        /// the wait without blocking.
        /// </summary>
        private readonly SemaphoreSlim _gate;
        /// <summary>
        /// Receives the error text built in Handle's catch block, on the thread that handled the
        /// request. With no subscribers the null-conditional call skips it and nothing is recorded.
        /// </summary>
        public event Action<string>? Log;

        /// <summary>
        /// maxConcurrentRequests is both the initial and the maximum count. SemaphoreSlim rejects a
        /// maximum of zero or less with ArgumentOutOfRangeException, so the value must be at least
        /// 1.
        /// </summary>
        public DataApiServer(PelritraDbContextFactory factory, int maxConcurrentRequests = 8)
        {
            _factory = factory;
            _gate = new SemaphoreSlim(maxConcurrentRequests, maxConcurrentRequests);
        }

        /// <summary>
        /// Matching ignores case and trailing slashes. Every branch writes its own response, so the
        /// caller must not write to ctx afterwards.
        /// </summary>
        public void Handle(HttpListenerContext ctx, string route)
        {
            // Waits up to two seconds for a free slot. With the default of 8, a ninth concurrent
            // request waits and gets 503 "busy" if none frees in time. This check sits outside the
            // try so that a request which never acquired a slot never reaches the finally that
            // releases one.
            if (!_gate.Wait(TimeSpan.FromSeconds(2)))
            {
                WriteStatus(ctx, 503, "busy");
                return;
            }

            try
            {
                // Normalizes the route, e.g. "/API/Drivers/" becomes "/api/drivers". A bare "/"
                // becomes an empty string and falls through to the 404 default.
                switch (route.TrimEnd('/').ToLowerInvariant())
                {
                    // Answers without opening a context, so it shows that the server is
                    // dispatching, not that the database is reachable.
                    case "/api/health":
                        WriteJson(ctx, new ApiValue<bool>(true));
                        break;

                    // ------------------------------------------------------ reads
                    case "/api/classes":
                        // Read routes do not check the HTTP method, so any verb works. The query
                        // runs inside a context that WriteEntities disposes before serializing the
                        // result.
                        WriteEntities(ctx, DataReads.Classes);
                        break;
                    case "/api/drivers":
                        WriteEntities(ctx, DataReads.Drivers);
                        break;
                    case "/api/events":
                        WriteEntities(ctx, DataReads.Events);
                        break;
                    case "/api/active-event":
                        WriteEntities(ctx, DataReads.ActiveEvent);
                        break;
                    case "/api/event":
                        // IntParam yields 0 when id is absent or not a number, so "/api/event"
                        // with no id asks DataReads.Event for id 0 instead of failing here.
                        WriteEntities(ctx, db => DataReads.Event(db, IntParam(ctx, "id")));
                        break;
                    case "/api/driver":
                        WriteEntities(ctx, db => DataReads.Driver(db, IntParam(ctx, "id")));
                        break;
                    case "/api/config":
                        WriteEntities(ctx, DataReads.Configuration);
                        break;
                    case "/api/config-value":
                        // A missing key or default is passed on as an empty string, unlike most
                        // StrParam uses below, which pass null through.
                        WriteEntities(ctx, db => DataReads.ConfigValue(db,
                            StrParam(ctx, "key") ?? string.Empty,
                            StrParam(ctx, "default") ?? string.Empty));
                        break;
                    case "/api/printers":
                        WriteEntities(ctx, DataReads.Printers);
                        break;
                    case "/api/enabled-printers":
                        WriteEntities(ctx, DataReads.EnabledPrinters);
                        break;
                    case "/api/role-screen-keys":
                        WriteEntities(ctx, db => DataReads.RoleScreenKeys(db, IntParam(ctx, "roleId")));
                        break;
                    case "/api/class":
                        WriteEntities(ctx, db => DataReads.Class(db, IntParam(ctx, "id")));
                        break;
                    case "/api/drivers-by-class":
                        WriteEntities(ctx, db => DataReads.DriversByClass(db, IntParam(ctx, "classId")));
                        break;
                    case "/api/registrations":
                        WriteEntities(ctx, db => DataReads.Registrations(db, IntParam(ctx, "eventId")));
                        break;
                    case "/api/results":
                        // mode is null when absent or empty, classId is null when absent, and
                        // includeDisqualified stays false unless the query says "true" in any
                        // case.
                        WriteEntities(ctx, db => DataReads.Results(db,
                            IntParam(ctx, "eventId"),
                            StrParam(ctx, "mode"),
                            NullableIntParam(ctx, "classId"),
                            BoolParam(ctx, "includeDisqualified", false)));
                        break;
                    case "/api/driver-results":
                        WriteEntities(ctx, db => DataReads.DriverResults(db,
                            IntParam(ctx, "driverId"),
                            NullableIntParam(ctx, "eventId")));
                        break;
                    case "/api/dq-reasons":
                        WriteEntities(ctx, db => DataReads.DqReasons(db, BoolParam(ctx, "activeOnly", true)));
                        break;
                    case "/api/qualifying-overrides":
                        WriteEntities(ctx, db => DataReads.QualifyingOverrides(db,
                            IntParam(ctx, "eventId"),
                            NullableIntParam(ctx, "classId")));
                        break;
                    case "/api/staging":
                        WriteEntities(ctx, db => DataReads.StagingQueue(db, IntParam(ctx, "eventId")));
                        break;
                    case "/api/pre-registrations":
                        WriteEntities(ctx, db => DataReads.PreRegistrations(db,
                            NullableIntParam(ctx, "eventId"),
                            BoolParam(ctx, "pendingOnly", false)));
                        break;
                    case "/api/pre-registration":
                        WriteEntities(ctx, db => DataReads.PreRegistration(db, IntParam(ctx, "id")));
                        break;
                    case "/api/pre-registrations/unacked":
                        // A method group taking only the context: this read has no parameters.
                        WriteEntities(ctx, DataReads.UnackedPreRegistrationIds);
                        break;
                    case "/api/authenticate":
                        // Handled outside WriteEntities and Write because it reads a POST body and
                        // uses a context without the user header.
                        HandleAuthenticate(ctx);
                        break;
                    case "/api/driver-by-landavel":
                        WriteEntities(ctx, db => DataReads.DriverByLandavel(db, StrParam(ctx, "membership") ?? string.Empty));
                        break;
                    case "/api/run-history":
                        // Each filter is optional on its own. An unparsable date becomes null,
                        // just like an absent one.
                        WriteEntities(ctx, db => DataReads.RunHistory(db,
                            NullableIntParam(ctx, "eventId"),
                            DateParam(ctx, "from"),
                            DateParam(ctx, "to"),
                            StrParam(ctx, "mode"),
                            NullableIntParam(ctx, "classId"),
                            StrParam(ctx, "driver")));
                        break;
                    case "/api/run-pair":
                        WriteEntities(ctx, db => DataReads.RunPair(db, IntParam(ctx, "resultId")));
                        break;
                    case "/api/users":
                        WriteEntities(ctx, db => DataReads.Users(db, BoolParam(ctx, "activeOnly", false)));
                        break;
                    case "/api/user-by-username":
                        WriteEntities(ctx, db => DataReads.UserByUsername(db, StrParam(ctx, "username") ?? string.Empty));
                        break;
                    case "/api/roles":
                        WriteEntities(ctx, DataReads.Roles);
                        break;
                    case "/api/role":
                        WriteEntities(ctx, db => DataReads.Role(db, IntParam(ctx, "roleId")));
                        break;
                    case "/api/bracket":
                        WriteEntities(ctx, db => DataReads.Bracket(db,
                            IntParam(ctx, "eventId"), IntParam(ctx, "classId")));
                        break;
                    case "/api/saved-ladder-brackets":
                        WriteEntities(ctx, db => DataReads.SavedLadderBrackets(db,
                            NullableIntParam(ctx, "eventId"), NullableIntParam(ctx, "classId")));
                        break;
                    case "/api/ladder-bracket":
                        WriteEntities(ctx, db => DataReads.LadderBracket(db, IntParam(ctx, "bracketId")));
                        break;
                    case "/api/audit-log":
                        // count goes through IntParam, so an omitted count arrives as 0.
                        WriteEntities(ctx, db => DataReads.AuditLog(db,
                            IntParam(ctx, "count"), StrParam(ctx, "category")));
                        break;
                    case "/api/driver-best-et":
                        WriteEntities(ctx, db => DataReads.DriverBestET(db, IntParam(ctx, "driverId")));
                        break;
                    case "/api/driver-best-qualifying-et":
                        WriteEntities(ctx, db => DataReads.DriverBestQualifyingET(db,
                            IntParam(ctx, "driverId"), IntParam(ctx, "eventId")));
                        break;
                    case "/api/driver-history":
                        WriteEntities(ctx, db => DataReads.DriverHistory(db, IntParam(ctx, "driverId")));
                        break;
                    case "/api/driver-record":
                        WriteEntities(ctx, db => DataReads.DriverRecord(db, IntParam(ctx, "driverId"), IntParam(ctx, "eventId")));
                        break;

                    // ------------------------------------------------------ writes
                    case "/api/driver/create":
                        // Write rejects non-POST requests with 405 before it opens a context or
                        // reads the body. ReadBody runs inside the lambda, after the context
                        // exists, so malformed JSON throws there and is answered with a 500.
                        Write(ctx, db => DataWrites.CreateDriver(db, ReadBody<DriverEntity>(ctx)));
                        break;
                    case "/api/driver/update":
                        // Operations with nothing to return hand back null, and Write turns that
                        // into an ApiValue<bool>(true) response.
                        Write(ctx, db => { DataWrites.UpdateDriver(db, ReadBody<DriverEntity>(ctx)); return null; });
                        break;
                    case "/api/driver/delete":
                        // The id comes from the query string; any body sent with the request is
                        // not read.
                        Write(ctx, db => { DataWrites.DeleteDriver(db, IntParam(ctx, "id")); return null; });
                        break;
                    case "/api/class/create":
                        Write(ctx, db => DataWrites.CreateClass(db, ReadBody<ClassEntity>(ctx)));
                        break;
                    case "/api/class/update":
                        Write(ctx, db => { DataWrites.UpdateClass(db, ReadBody<ClassEntity>(ctx)); return null; });
                        break;
                    case "/api/classes/race-length":
                        Write(ctx, db => DataWrites.SetRaceLengthForAllClasses(db, IntParam(ctx, "feet")));
                        break;
                    case "/api/class/delete":
                        Write(ctx, db => { DataWrites.DeleteClass(db, IntParam(ctx, "id")); return null; });
                        break;
                    case "/api/register":
                        // dialIn is parsed with invariant culture: "7.5" gives 7.5, and a missing
                        // value gives 0.
                        Write(ctx, db => DataWrites.Register(db,
                            IntParam(ctx, "eventId"), IntParam(ctx, "driverId"),
                            IntParam(ctx, "classId"), DecimalParam(ctx, "dialIn")));
                        break;
                    case "/api/unregister":
                        Write(ctx, db => { DataWrites.Unregister(db, IntParam(ctx, "registrationId")); return null; });
                        break;
                    case "/api/staging/update":
                        Write(ctx, db => { DataWrites.UpdateStagingSlot(db, ReadBody<StagingSlotEntity>(ctx)); return null; });
                        break;
                    case "/api/staging/clear":
                        Write(ctx, db => { DataWrites.ClearStagingSlot(db, IntParam(ctx, "slotId")); return null; });
                        break;
                    case "/api/event/create":
                        // The body carries name, venue and the two dates, and whatever CreateEvent
                        // returns becomes the response payload.
                        Write(ctx, db =>
                        {
                            var r = ReadBody<CreateEventRequest>(ctx);
                            return DataWrites.CreateEvent(db, r.Name, r.Venue, r.StartDate, r.EndDate);
                        });
                        break;
                    case "/api/event/delete":
                        Write(ctx, db => { DataWrites.DeleteEvent(db, IntParam(ctx, "eventId")); return null; });
                        break;
                    case "/api/event/set-active":
                        Write(ctx, db => { DataWrites.SetActiveEvent(db, IntParam(ctx, "eventId")); return null; });
                        break;
                    case "/api/event/archive":
                        Write(ctx, db => { DataWrites.ArchiveEvent(db, IntParam(ctx, "eventId")); return null; });
                        break;
                    case "/api/event/unarchive":
                        Write(ctx, db => { DataWrites.UnarchiveEvent(db, IntParam(ctx, "eventId")); return null; });
                        break;
                    case "/api/event/registration-settings":
                        Write(ctx, db => DataWrites.SaveEventRegistrationSettings(db, ReadBody<EventEntity>(ctx)));
                        break;
                    case "/api/event/cloud-publish-state":
                        Write(ctx, db =>
                        {
                            var r = ReadBody<CloudPublishStateRequest>(ctx);
                            DataWrites.SetEventCloudPublishState(db, r.EventId, r.CloudEventId, r.Live, r.Url, r.Notice, r.PublishedAtUtc);
                            return null;
                        });
                        break;
                    case "/api/pre-registration/add":
                        Write(ctx, db => DataWrites.AddPreRegistration(db, ReadBody<PreRegistrationEntity>(ctx)));
                        break;
                    case "/api/pre-registrations/ack":
                        // The body is expected to be a JSON array of GUID strings.
                        Write(ctx, db => DataWrites.MarkPreRegistrationsAcked(db, ReadBody<List<Guid>>(ctx)));
                        break;
                    case "/api/pre-registration/promote":
                        Write(ctx, db =>
                        {
                            var r = ReadBody<PromotePreRegistrationRequest>(ctx);
                            return DataWrites.PromotePreRegistration(db, r.PreRegistrationId, r.ClassId, r.DialIn, r.DriverId);
                        });
                        break;
                    case "/api/pre-registration/reject":
                        Write(ctx, db =>
                        {
                            var r = ReadBody<ReasonRequest>(ctx);
                            DataWrites.RejectPreRegistration(db, r.Id, r.Reason);
                            return null;
                        });
                        break;
                    case "/api/result/save":
                        Write(ctx, db => DataWrites.SaveResult(db, ReadBody<ResultEntity>(ctx)));
                        break;
                    case "/api/result/save-pair":
                        Write(ctx, db =>
                        {
                            var r = ReadBody<ResultPairRequest>(ctx);
                            // The tuple is unpacked and wrapped in a ResultPair so the response is
                            // a single object holding both saved results.
                            var (left, right) = DataWrites.SaveResultPair(db, r.Left, r.Right);
                            return new ResultPair(left, right);
                        });
                        break;
                    case "/api/result/accept":
                        Write(ctx, db => { DataWrites.AcceptResult(db, IntParam(ctx, "resultId")); return null; });
                        break;
                    case "/api/result/void":
                        Write(ctx, db =>
                        {
                            var r = ReadBody<VoidResultRequest>(ctx);
                            DataWrites.VoidResult(db, r.ResultId, r.Reason, r.CorrectionResultId);
                            return null;
                        });
                        break;
                    case "/api/result/disqualify":
                        Write(ctx, db =>
                        {
                            var r = ReadBody<ReasonRequest>(ctx);
                            DataWrites.DisqualifyResult(db, r.Id, r.Reason);
                            return null;
                        });
                        break;
                    case "/api/result/undisqualify":
                        Write(ctx, db => { DataWrites.UndisqualifyResult(db, IntParam(ctx, "resultId")); return null; });
                        break;
                    case "/api/result/comment":
                        Write(ctx, db =>
                        {
                            var r = ReadBody<ReasonRequest>(ctx);
                            DataWrites.UpdateResultComment(db, r.Id, r.Reason);
                            return null;
                        });
                        break;
                    case "/api/dq-reason/save":
                        Write(ctx, db => DataWrites.SaveDqReason(db, ReadBody<DqReasonEntity>(ctx)));
                        break;
                    case "/api/dq-reasons/save":
                        Write(ctx, db => { DataWrites.SaveDqReasons(db, ReadBody<List<DqReasonEntity>>(ctx)); return null; });
                        break;
                    case "/api/dq-reason/delete":
                        Write(ctx, db => { DataWrites.DeleteDqReason(db, IntParam(ctx, "id")); return null; });
                        break;
                    case "/api/qualifying-override/set":
                        Write(ctx, db =>
                        {
                            var r = ReadBody<RankOverrideRequest>(ctx);
                            DataWrites.SetQualifyingRankOverride(db, r.RegistrationId, r.Rank, r.Note);
                            return null;
                        });
                        break;
                    case "/api/user/create":
                        Write(ctx, db =>
                        {
                            var r = ReadBody<CreateUserRequest>(ctx);
                            return DataWrites.CreateUser(db, r.Username, r.DisplayName, r.Password, r.RoleId, r.MustChangePassword);
                        });
                        break;
                    case "/api/user/update":
                        Write(ctx, db =>
                        {
                            var r = ReadBody<UpdateUserRequest>(ctx);
                            DataWrites.UpdateUser(db, r.UserId, r.DisplayName, r.RoleId, r.IsActive);
                            return null;
                        });
                        break;
                    case "/api/user/reset-password":
                        Write(ctx, db =>
                        {
                            var r = ReadBody<ResetPasswordRequest>(ctx);
                            DataWrites.ResetUserPassword(db, r.UserId, r.NewPassword, r.MustChangeOnNextLogin);
                            return null;
                        });
                        break;
                    case "/api/user/change-password":
                        Write(ctx, db =>
                        {
                            var r = ReadBody<ChangePasswordRequest>(ctx);
                            return DataWrites.ChangeOwnPassword(db, r.UserId, r.OldPassword, r.NewPassword);
                        });
                        break;
                    case "/api/user/delete":
                        Write(ctx, db => { DataWrites.DeleteUser(db, IntParam(ctx, "userId")); return null; });
                        break;
                    case "/api/role/create":
                        Write(ctx, db =>
                        {
                            var r = ReadBody<RoleRequest>(ctx);
                            return DataWrites.CreateRole(db, r.Name, r.Description);
                        });
                        break;
                    case "/api/role/update":
                        Write(ctx, db =>
                        {
                            var r = ReadBody<RoleRequest>(ctx);
                            DataWrites.UpdateRole(db, r.RoleId, r.Name, r.Description);
                            return null;
                        });
                        break;
                    case "/api/role/delete":
                        Write(ctx, db => { DataWrites.DeleteRole(db, IntParam(ctx, "roleId")); return null; });
                        break;
                    case "/api/role/permissions":
                        Write(ctx, db =>
                        {
                            var r = ReadBody<RolePermissionsRequest>(ctx);
                            DataWrites.SetRolePermissions(db, r.RoleId, r.ScreenKeys);
                            return null;
                        });
                        break;
                    case "/api/bracket/create":
                        Write(ctx, db => DataWrites.CreateBracket(db, ReadBody<BracketEntity>(ctx)));
                        break;
                    case "/api/bracket/pairing/update":
                        Write(ctx, db => { DataWrites.UpdatePairing(db, ReadBody<BracketPairingEntity>(ctx)); return null; });
                        break;
                    case "/api/ladder-bracket/save":
                        Write(ctx, db =>
                        {
                            var r = ReadBody<SaveLadderBracketRequest>(ctx);
                            return DataWrites.SaveLadderBracket(db, r.BracketId, r.EventId, r.ClassId, r.Name,
                                r.BracketSize, r.StateJson);
                        });
                        break;
                    case "/api/ladder-bracket/delete":
                        Write(ctx, db => { DataWrites.DeleteLadderBracket(db, IntParam(ctx, "bracketId")); return null; });
                        break;
                    case "/api/printer/create":
                        Write(ctx, db => DataWrites.AddPrinter(db, ReadBody<PrinterEntity>(ctx)));
                        break;
                    case "/api/printer/update":
                        Write(ctx, db => { DataWrites.UpdatePrinter(db, ReadBody<PrinterEntity>(ctx)); return null; });
                        break;
                    case "/api/printer/delete":
                        Write(ctx, db => { DataWrites.DeletePrinter(db, IntParam(ctx, "id")); return null; });
                        break;
                    case "/api/config/save":
                        Write(ctx, db => { DataWrites.SaveConfiguration(db, ReadBody<AppConfiguration>(ctx)); return null; });
                        break;
                    case "/api/audit":
                        Write(ctx, db =>
                        {
                            var r = ReadBody<AuditWriteRequest>(ctx);
                            DataWrites.Audit(db, r.Category, r.Action, r.EntityType, r.EntityId,
                                r.Details, r.OldValues, r.NewValues, r.UserId);
                            return null;
                        });
                        break;
                    case "/api/config-value/set":
                        Write(ctx, db =>
                        {
                            // key and description come from the query string and the value from
                            // the body. Because the body is deserialized as a JSON string, it must
                            // be a quoted literal such as "abc"; a bare abc fails to parse and
                            // yields a 500.
                            DataWrites.SetConfigValue(db, StrParam(ctx, "key") ?? string.Empty,
                                ReadBody<string>(ctx),
                                StrParam(ctx, "description") ?? string.Empty);
                            return null;
                        });
                        break;

                    // The message echoes the route as received, not the lower-cased, trimmed form
                    // used for matching.
                    default:
                        WriteStatus(ctx, 404, "no such endpoint: " + route);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Describe flattens the inner-exception chain into one line so the whole cause
                // reaches the log.
                Log?.Invoke($"API error ({route}): " + Describe(ex));
                // The exception may have come after a response was already written and closed, and
                // writing again would then throw. That second failure is swallowed so the finally
                // block still releases the slot.
                try { WriteStatus(ctx, 500, "error"); } catch { /* best effort */ }
            }
            finally
            {
                // Runs for every request that got past the wait, including 404, 405 and 500
                // outcomes, so each acquired slot is returned exactly once.
                _gate.Release();
            }
        }

        /// <summary>
        /// Requires POST with a JSON AuthRequest body, and answers with the authenticated user or
        /// JSON null.
        /// </summary>
        private void HandleAuthenticate(HttpListenerContext ctx)
        {
            if (ctx.Request.HttpMethod != "POST")
            {
                WriteStatus(ctx, 405, "POST required");
                return;
            }

            string body;
            // Decodes with the encoding the request declares, falling back to UTF-8 when none is
            // given.
            using (var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
                body = reader.ReadToEnd();
            // An empty or invalid body throws JsonException and ends as a 500. A body of literal
            // null deserializes to a null request.
            var request = JsonSerializer.Deserialize<AuthRequest>(body, ApiJson.Options);

            // user stays null when there is no request or authentication finds nobody. The reply
            // is then "null" with status 200, so callers detect failure from the payload, not the
            // status.
            UserEntity? user = null;
            if (request != null)
            {
                // Uses the factory directly rather than CreateContext, so this context has no
                // CurrentUser. It is disposed when the if block ends, before the response is
                // written.
                using var db = _factory.Create();
                user = DatabaseService.Authenticate(db, request.Username, request.Password);
            }
            WriteJson(ctx, user);
        }

        /// <summary>
        /// Tags the new context with the caller named in the X-PELRITRA-User header. An absent,
        /// empty or whitespace-only value becomes null.
        /// </summary>
        private PelritraDbContext CreateContext(HttpListenerContext ctx)
        {
            var db = _factory.Create();
            var user = ctx.Request.Headers["X-PELRITRA-User"];
            db.CurrentUser = string.IsNullOrWhiteSpace(user) ? null : user;
            return db;
        }
        /// <summary>
        /// Serialization happens after the using block has disposed the context. The query must
        /// therefore return a fully built result; anything that still reads from the context lazily
        /// would run against a disposed one.
        /// </summary>
        private void WriteEntities<T>(HttpListenerContext ctx, Func<PelritraDbContext, T> query)
        {
            T result;
            using (var db = CreateContext(ctx))
                result = query(db);
            WriteJson(ctx, result);
        }

        /// <summary>
        /// Shared path for all mutating routes: checks the method, runs op in a fresh tagged
        /// context, disposes it, then replies.
        /// </summary>
        private void Write(HttpListenerContext ctx, Func<PelritraDbContext, object?> op)
        {
            // Checked before CreateContext so a rejected request opens no context and never
            // consumes its body.
            if (ctx.Request.HttpMethod != "POST")
            {
                WriteStatus(ctx, 405, "POST required");
                return;
            }
            object? result;
            using (var db = CreateContext(ctx))
                result = op(db);
            // A null result becomes ApiValue<bool>(true), so a void operation and one that
            // returned null produce the same reply.
            WriteJson(ctx, result ?? new ApiValue<bool>(true));
        }

        /// <summary>
        /// Reads the whole input stream, which a request can supply only once. Each route lambda
        /// therefore calls ReadBody at most once. A body of JSON null returns null for reference
        /// types.
        /// </summary>
        private static T? ReadBody<T>(HttpListenerContext ctx)
        {
            // Same encoding rule as HandleAuthenticate: the declared request encoding, else UTF-8.
            using var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8);
            string text = reader.ReadToEnd();
            return JsonSerializer.Deserialize<T>(text, ApiJson.Options);
        }

        /// <summary>
        /// "42" gives 42. An absent, empty or non-numeric value, or one outside int range such as
        /// "99999999999", gives 0.
        /// </summary>
        private static int IntParam(HttpListenerContext ctx, string name)
            => int.TryParse(ctx.Request.QueryString[name], out var v) ? v : 0;

        /// <summary>
        /// Same parsing as IntParam but returns null on failure, so callers can tell "not given"
        /// apart from 0.
        /// </summary>
        private static int? NullableIntParam(HttpListenerContext ctx, string name)
            => int.TryParse(ctx.Request.QueryString[name], out var v) ? v : null;

        /// <summary>
        /// Absent and empty both become null; a whitespace-only value such as " " is returned
        /// unchanged.
        /// </summary>
        private static string? StrParam(HttpListenerContext ctx, string name)
        {
            var v = ctx.Request.QueryString[name];
            return string.IsNullOrEmpty(v) ? null : v;
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "False" in any case, with surrounding whitespace. Values
        /// such as "1" or "yes" fall back to def.
        /// </summary>
        private static bool BoolParam(HttpListenerContext ctx, string name, bool def)
            => bool.TryParse(ctx.Request.QueryString[name], out var v) ? v : def;

        /// <summary>
        /// Lists the outermost exception first and each inner one after " &lt;- ", e.g.
        /// "InvalidOperationException: save failed &lt;- IOException: disk full".
        /// </summary>
        private static string Describe(Exception ex)
        {
            var sb = new StringBuilder();
            // Follows InnerException only, so the inner exceptions of an AggregateException beyond
            // the first are not listed.
            for (System.Exception? e = ex; e != null; e = e.InnerException)
            {
                if (sb.Length > 0) sb.Append(" <- ");
                sb.Append(e.GetType().Name).Append(": ").Append(e.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses with invariant culture. RoundtripKind keeps a trailing Z as DateTimeKind.Utc, and
        /// a value with no zone information stays Unspecified. An unparsable or absent value gives
        /// null.
        /// </summary>
        private static DateTime? DateParam(HttpListenerContext ctx, string name)
            => DateTime.TryParse(ctx.Request.QueryString[name], System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var v) ? v : null;

        /// <summary>
        /// NumberStyles.Any with invariant culture reads "." as the decimal point, so "7.5" gives
        /// 7.5. An absent or unparsable value gives 0.
        /// </summary>
        private static decimal DecimalParam(HttpListenerContext ctx, string name)
            => decimal.TryParse(ctx.Request.QueryString[name], System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;

        /// <summary>
        /// Always sends status 200, whatever the payload. A null payload is serialized as the JSON
        /// text null.
        /// </summary>
        private static void WriteJson(HttpListenerContext ctx, object? payload)
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(payload, ApiJson.Options);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            // Asks clients and intermediaries not to cache, since the same route returns changing
            // data.
            ctx.Response.Headers.Add("Cache-Control", "no-cache, no-store");
            // Set before writing so the listener sends a fixed-length body rather than a chunked
            // one; it must equal the number of bytes written.
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            // Ends the response. Any later write to this context throws, which is why Handle
            // guards its fallback error write.
            ctx.Response.Close();
        }

        /// <summary>
        /// Plain-text reply used for the 404, 405, 500 and 503 outcomes. The message is the whole
        /// body, encoded as UTF-8.
        /// </summary>
        private static void WriteStatus(HttpListenerContext ctx, int code, string message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "text/plain; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
