// Stand-in for the Google.Apis.Calendar.v3 package (not served here) and the Google Calendar service behind it.
// Only what GoogleInterface calls, with the real library's signatures. Each user has one calendar, the primary,
// kept in that user's own OAuth data store (credential.Flow.DataStore, key credential.UserId), so events last
// from one run to the next. An unknown event id fails inside the returned task with a 404 GoogleApiException.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService
    {
        public class Scope
        {
            public const string Calendar = "https://www.googleapis.com/auth/calendar";
        }

        public CalendarService(BaseClientService.Initializer initializer)
        {
            // The initializer is cast to UserCredential, so any other initializer throws here,
            // unlike the real service, which accepts any HTTP client initializer.
            UserCredential credential = (UserCredential)initializer.HttpClientInitializer;
            CalendarList = new CalendarListResource(credential.UserId);
            Events = new EventsResource(credential.Flow.DataStore, credential.UserId);
        }

        public CalendarListResource CalendarList { get; }

        public EventsResource Events { get; }
    }

    public class CalendarBaseServiceRequest<TResponse>
    {
        private readonly Func<Task<TResponse>> work;

        public CalendarBaseServiceRequest(Func<Task<TResponse>> work)
        {
            this.work = work;
        }

        public TResponse Execute() => ExecuteAsync().GetAwaiter().GetResult();

        public Task<TResponse> ExecuteAsync() => work();
    }

    public class CalendarListResource
    {
        private readonly string user;

        public CalendarListResource(string user)
        {
            this.user = user;
        }

        /// <summary>
        /// Lists only one calendar, whose id is the credential's user id, where the real service
        /// fetches the user's calendar list from the server.
        /// </summary>
        public CalendarBaseServiceRequest<CalendarList> List() =>
            new(() => Task.FromResult(new CalendarList { Items = new List<CalendarListEntry> { new CalendarListEntry { Id = user } } }));
    }

    public class EventsResource
    {
        private readonly IDataStore store;
        private readonly string user;

        public EventsResource(IDataStore store, string user)
        {
            this.store = store;
            this.user = user;
        }

        /// <summary>
        /// The calendarId argument is ignored here and in Insert, Update and Delete, unlike the
        /// real service, which uses it to pick the calendar.
        /// </summary>
        public CalendarBaseServiceRequest<Event> Get(string calendarId, string eventId) =>
            new(async () => Find(await Load(), eventId));

        public CalendarBaseServiceRequest<Event> Insert(Event body, string calendarId) =>
            new(async () =>
            {
                List<Event> events = await Load();
                body.Id = Guid.NewGuid().ToString("N");
                events.Add(body);
                await store.StoreAsync(user, events.ToArray());
                return body;
            });

        public CalendarBaseServiceRequest<Event> Update(Event body, string calendarId, string eventId) =>
            new(async () =>
            {
                List<Event> events = await Load();
                events[events.IndexOf(Find(events, eventId))] = body;
                body.Id = eventId;
                await store.StoreAsync(user, events.ToArray());
                return body;
            });

        public CalendarBaseServiceRequest<string> Delete(string calendarId, string eventId) =>
            new(async () =>
            {
                List<Event> events = await Load();
                events.Remove(Find(events, eventId));
                await store.StoreAsync(user, events.ToArray());
                return "";
            });

        private async Task<List<Event>> Load() => new List<Event>(await store.GetAsync<Event[]>(user) ?? new Event[0]);

        private static Event Find(List<Event> events, string eventId) =>
            events.Find(e => e.Id == eventId)
                ?? throw new GoogleApiException("calendar", "Not Found") { HttpStatusCode = HttpStatusCode.NotFound };
    }
}
