/*
 * Cuts a byte stream into pieces whose ends depend on the bytes themselves. NextCut runs a rolling
 * hash over a span and returns the length of its first piece. Split reads a stream into a buffer
 * twice the largest piece, calls NextCut on what is buffered, and hands out each piece as a copy
 * with its file offset. The masks and the lookup table are built once from constants, so every run
 * over the same bytes cuts at the same places.
 */
namespace Evvino.Patcher;

using System.Numerics;

/// <summary>Cuts a file into the pieces that are compared, uploaded and stored. The cuts are made the same way when pieces are made and when they are matched up again.</summary>
/// <remarks>
/// Fixed-size pieces would be simpler. But bytes inserted in the middle of a file would shift every later piece, and none of them
/// would match the copies that are already held. Here a rolling hash runs over the data instead, and a piece ends where the hash
/// meets a condition. The cuts follow the content, so an insertion disturbs only the pieces around it.
/// </remarks>
public static class Chunker
{
  /// <summary>No piece except a file's last one is this short or shorter.</summary>
  public const Int32 MIN_SIZE = 256 * 1024;

  /// <summary>The length at which the search for a cut moves from the harder condition to the easier one. Pieces come out at about this size.</summary>
  public const Int32 AVERAGE_SIZE = 1024 * 1024;

  /// <summary>Pieces are never longer than this.</summary>
  public const Int32 MAX_SIZE = 4 * 1024 * 1024;

  /// <summary>The seed of the random table that the data is looked up in. It is the same in the builder and the launcher, since both have to cut in the same places.</summary>
  private const UInt64 GEAR_SEED = 0x4C6F726B736D6F6F;

  /// <summary>How many more bits are tested before AVERAGE_SIZE than the average calls for, and how many fewer are tested after it.</summary>
  /// <remarks>
  /// Zero would give the spread of plain content-defined cuts. A larger value pulls the piece sizes closer to AVERAGE_SIZE.
  /// </remarks>
  private const Int32 NORMALIZATION = 2;

  /// <summary>Where the first piece of the data ends.</summary>
  public static Int32 NextCut( ReadOnlySpan<Byte> data )
  {
    // Example: 10 MiB left gives a limit of 4 MiB, while 100 KiB left gives 100 KiB, which is
    // returned as it stands.
    Int32 limit = Math.Min( data.Length, MAX_SIZE );

    // No cut can come this early, so everything that is left goes into one piece.
    if ( limit <= MIN_SIZE )
      return limit;

    // Up to here the harder condition is used, and the easier one after it.
    Int32 easy    = Math.Min( AVERAGE_SIZE, limit );

    // The rolling hash. It is shifted up one bit and a byte's table value is added, so only the last 64 bytes still count in it.
    // That means two runs over the same data cut at the same places.
    UInt64 hash = 0;

    // The cut falls after the byte that decided it, so the piece is one byte longer than the index where the decision was made.
    for ( Int32 i = MIN_SIZE; i < easy; i++ )
    {
      // Hashing starts at MIN_SIZE with an empty hash, so the bytes before it never take part and
      // no cut can fall inside the first 256 KiB.
      hash = ( hash << 1 ) + GEAR[ data[ i ] ];
      // HARD_MASK covers the top 22 bits (20 for the 1 MiB average plus 2), so for random-looking
      // data a cut here comes only about once per 4 MiB.
      if ( ( hash & HARD_MASK ) == 0 )
        return i + 1;
    }

    // The hash carries on from the first loop without being reset, so the cut points stay a
    // function of the data alone.
    for ( Int32 i = easy; i < limit; i++ )
    {
      hash = ( hash << 1 ) + GEAR[ data[ i ] ];
      // EASY_MASK covers the top 18 bits, so past 1 MiB a cut comes on average every 256 KiB for
      // random-looking data.
      if ( ( hash & EASY_MASK ) == 0 )
        return i + 1;
    }

    // No cut was found before the end of the data or MAX_SIZE, whichever comes first.
    return limit;
  }

  /// <summary>Gives the offset and bytes of each piece of a file in turn, rather than reading the whole file in at once.</summary>
  /// <remarks>
  /// Each piece is handed out as its own copy, so that whoever receives it can keep it while the buffer is read into again.
  /// </remarks>
  /// <param name="stream">Where the file is read from, from the point it is at.</param>
  public static IEnumerable<( Int64 Offset, Byte[] Data )> Split( Stream stream )
  {
    ArgumentNullException.ThrowIfNull( stream );

    // Twice MAX_SIZE, so that a whole piece can always be held after what is left over has been moved down.
    Byte[] buffer = new Byte[ 2 * MAX_SIZE ];
    // filled counts the buffer's bytes that hold data, start is where the next piece begins among
    // them, and offset is the file position of start.
    Int32 filled  = 0;
    Int32 start   = 0;
    Int64 offset  = 0;
    Boolean ended = false;

    while ( true )
    {
      // When less than a full piece is left, what is left is moved to the front and the buffer is filled up again.
      if ( !ended && ( filled - start ) < MAX_SIZE )
      {
        // Moving the unread tail down frees the space before it. When start is 0 this copy changes
        // nothing.
        Buffer.BlockCopy( buffer, start, buffer, 0, filled - start );
        filled -= start;
        start   = 0;

        // Reads repeat until the buffer is full or the stream ends, since one Read may return
        // fewer bytes than were asked for.
        while ( filled < buffer.Length )
        {
          Int32 read = stream.Read( buffer, filled, buffer.Length - filled );
          if ( read == 0 )
          {
            // Once the stream has ended no more reads are tried, and what is buffered is drained
            // piece by piece.
            ended = true;
            break;
          }
          filled += read;
        }
      }

      // Everything has been handed out. An empty file gives no pieces at all.
      if ( filled == start )
        yield break;

      // Unless the stream has ended, NextCut sees at least MAX_SIZE bytes, so a piece is never cut
      // short just because the buffer ran out.
      Int32 cut = NextCut( buffer.AsSpan( start, filled - start ) );
      // The copy keeps the piece whole after the next refill overwrites the buffer.
      yield return ( offset, buffer.AsSpan( start, cut ).ToArray() );
      start  += cut;
      offset += cut;
    }
  }

  /// <summary>The top bits of the hash that all have to be zero for a cut before AVERAGE_SIZE.</summary>
  /// <remarks>This is more bits than the average calls for, so cuts before AVERAGE_SIZE are rare.</remarks>
  private static readonly UInt64 HARD_MASK = MakeMask( BitOperations.Log2( AVERAGE_SIZE ) + NORMALIZATION );

  /// <summary>The top bits of the hash that all have to be zero for a cut after AVERAGE_SIZE. This is fewer bits, so a cut comes soon after it.</summary>
  private static readonly UInt64 EASY_MASK = MakeMask( BitOperations.Log2( AVERAGE_SIZE ) - NORMALIZATION );

  /// <summary>A random number for each byte value, made from a fixed seed so that every build of the table is the same.</summary>
  private static readonly UInt64[] GEAR = MakeGear();

  /// <summary>A mask of the top <paramref name="count" /> bits.</summary>
  /// <param name="count">How many of the top bits are set.</param>
  private static UInt64 MakeMask( Int32 count ) =>
    count <= 0
      ? 0
      : UInt64.MaxValue << ( 64 - count );

  /// <summary>Fills <see cref="GEAR" /> with SplitMix64, begun at <see cref="GEAR_SEED" />.</summary>
  private static UInt64[] MakeGear()
  {
    // One entry for each byte value, looked up directly by the data byte.
    UInt64[] table = new UInt64[ 256 ];
    UInt64   seed  = GEAR_SEED;

    for ( Int32 i = 0; i < table.Length; i++ )
    {
      // SplitMix64's step.
      seed += 0x9E3779B97F4A7C15;

      // SplitMix64's finalizer.
      UInt64 z = seed;
      z = ( z ^ ( z >> 30 ) ) * 0xBF58476D1CE4E5B9;
      z = ( z ^ ( z >> 27 ) ) * 0x94D049BB133111EB;

      table[ i ] = z ^ ( z >> 31 );
    }

    return table;
  }
}
