/*
 * Defines StoredWork, a positional record of one work item's fields.
 */
using System.Collections.Concurrent;using Microsoft.Data.Sqlite;namespace WorkRunner;
record StoredWork(string Id,string State,bool Success,long Acked,long Due,string Digest,int Attempt,string Reason);
