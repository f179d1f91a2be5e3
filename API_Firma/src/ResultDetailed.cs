/*
 * Pairs a Result with optional text. The implicit conversions let a bare Result stand for a
 * ResultDetailed with null info, and reduce a ResultDetailed back to its Result.
 */
using System;

namespace Org.Melrotor.MelrotorSign.API_Firma
{
    /// <summary>
    /// The outcome of a run, with a message when it failed.
    /// </summary>
    public class ResultDetailed
    {
        public enum Result
        {
            OK,
            FAIL
        }

        public Result result;
        public String info;

        public ResultDetailed(Result result)
        {
            this.result = result;
        }

        public ResultDetailed(Result result, String info)
        {
            this.result = result;
            this.info = info;
        }

        public static implicit operator ResultDetailed(Result result)
        {
            return new ResultDetailed(result);
        }

        public static implicit operator Result(ResultDetailed rd)
        {
            // A null ResultDetailed makes this conversion throw NullReferenceException.
            return rd.result;
        }
    }
}
