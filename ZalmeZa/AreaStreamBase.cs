/*
 * Abstract seekable stream base that turns every Seek call into an assignment to Position, which
 * derived classes must implement along with Length and the data methods.
 */
using System;
using System.IO;
using System.Security.Cryptography;

public abstract class AreaStreamBase: Stream
{
    public override bool CanSeek { get { return true; } }

    /// <summary>
    /// Begin treats off as absolute, Current adds it to Position and End adds it to Length, so
    /// Length 100 with End and -10 gives 90; the raw result goes to the Position setter with no
    /// range check here.
    /// </summary>
    public override long Seek(long off, SeekOrigin org)
    {
        long newPos;
        switch (org)
        {
            case SeekOrigin.Begin:
                newPos = off; break;
            case SeekOrigin.Current:
                newPos = Position + off; break;
            case SeekOrigin.End:
                newPos = Length + off; break;
            default:
                throw new ArgumentException("Invalid seek origin");
        }
        return Position = newPos;
    }
}
