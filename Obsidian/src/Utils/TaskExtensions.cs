/*
 * Awaits a sequence of tasks one after another and returns their results in enumeration order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static Obrivan.Utils.ObjectExtensions;
using System.Collections;
using System.Linq;

namespace Obsidian.Utils
{
    public static class TaskExtensions
    {

        public async static Task<IEnumerable<TResult>> SerialWaitAll<TResult>(this IEnumerable<Task<TResult>> tasks)
        {
            // Capacity comes from Count for a list or Length for an array, and falls back to 10
            // for other sequences.
            int init = tasks
                    .CaseType<IEnumerable<Task<TResult>>, List<Task<TResult>>, int>( b => b.Count )
                    .CaseType<Task<TResult>[]>( b => b.Length )
                    .Default( b => 10 )
                    .Result;
            List<TResult> results = new List<TResult>( init );
            // Awaiting a faulted task rethrows its exception, so no later results are collected.
            foreach ( Task<TResult> task in tasks )
                results.Add( await task );
            return results;
        }
    }
}
