/*
 * Carries the input position where parsing failed alongside the message; the position can be read
 * or changed after construction.
 */
using System;

namespace DataProvider
{
    internal class ParseException : Exception
    {
        private int position;

        public ParseException(int position, string message) : base(message)
        {
            this.position = position;
        }

        public int Position() { return position; }
        public void Position(int position) { this.position = position; }
    }
}
