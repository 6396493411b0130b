/*
 * Walks a build folder, splits every file into content-defined pieces with Chunker, and records
 * each file's pieces, size and SHA-256 hash in a manifest copied from a template. A set of hashes
 * that are already known decides which pieces get compressed and written to the output folder.
 * ChunksOf gives such a set from a manifest. The set grows as pieces are written, so a piece that
 * several files share, or that the launcher shares with them, is stored once.
 */
namespace Evvino.Patcher;

using System.Security.Cryptography;

/// <summary>Breaks a folder down into hashed pieces, and into the list of how to put them back together.</summary>
/// <remarks>
/// Every file of the build is read, and every piece of it is hashed. Only the pieces that aren't already known are compressed and
/// written out, so pieces that haven't changed are neither stored nor uploaded a second time.
/// </remarks>
public static class PatchBuilder
{
  /// <summary>Turns a folder into a <c>PatchManifest</c>. Each piece that isn't known yet is written into <paramref name="output"/> under its hash.</summary>
  /// <param name="folder">The build output, which is walked in full.</param>
  /// <param name="launcher">The launcher file to ship with it, or <c>null</c> for none.</param>
  /// <param name="template">Which channel this is and how it starts.</param>
  /// <param name="known">The pieces that already exist, so that they aren't written or uploaded again.</param>
  /// <param name="output">The folder the pieces are put in under their hashes.</param>
  public static PatchManifest Build( String folder, String? launcher, PatchManifest template, ISet<String> known, String output )
  {
    ArgumentNullException.ThrowIfNull( template );
    ArgumentNullException.ThrowIfNull( known );

    // Every piece written so far, so that a piece that is found in more than one file is written only once.
    HashSet<String> written = new HashSet<String>( known, StringComparer.Ordinal );

    String root = Path.GetFullPath( folder );

    // Paths are made relative with '/' as separator and sorted ordinally, so the same folder gives
    // the same order of files on any machine. Only a top-level installed.json is left out.
    List<PatchFile> files = Directory.EnumerateFiles( root, "*", SearchOption.AllDirectories )
                                     .Select( path => ( Path: path, Relative: Path.GetRelativePath( root, path ).Replace( Path.DirectorySeparatorChar, '/' ) ) )
                                     .Where( f => f.Relative != PatchUpdater.STATE_FILE )
                                     .OrderBy( f => f.Relative, StringComparer.Ordinal )
                                     .Select( f => Chunk( f.Path, f.Relative, written, output ) )
                                     .ToList();

    // The launcher is chunked after the game files and shares the written set, so pieces it has in
    // common with them aren't written twice.
    return template with
    {
      Files = files,
      Launcher = launcher is null
                 ? null
                 : Chunk( launcher, Path.GetFileName( launcher ), written, output )
    };
  }

  /// <summary>Every piece that a manifest names.</summary>
  public static ISet<String> ChunksOf( PatchManifest? manifest ) => manifest is null
    ? new HashSet<String>()
    : manifest.Files.Concat( manifest.Launcher is { } launcher
                               ? new[] { launcher }
                               : Array.Empty<PatchFile>() )
                    .SelectMany( static f => f.Chunks )
                    .Select( static c => c.Hash )
                    .ToHashSet( StringComparer.Ordinal );

  /// <summary>Reads one file, writes out the pieces of it that aren't written yet, and hashes the whole file.</summary>
  private static PatchFile Chunk( String path, String relative, HashSet<String> written, String output )
  {
    // A path that could lead out of the game folder is refused.
    if ( !PatchPaths.IsSafe( relative ) )
      throw new InvalidDataException( $"Can't ship a file called {relative}." );

    List<PatchChunk> chunks = [];

    // The whole file is hashed piece by piece as the pieces go by, so it is read only once.
    using IncrementalHash file = IncrementalHash.CreateHash( HashAlgorithmName.SHA256 );
    Int64 length = 0;

    using ( FileStream stream = File.OpenRead( path ) )
    {
      // The offset from Split isn't needed, since pieces are listed in order and that is enough to
      // put the file back together.
      foreach ( ( Int64 _, Byte[] data ) in Chunker.Split( stream ) )
      {
        // Each piece is named by the hash of its bytes.
        String hash = ChunkStore.HashOf( data );
        chunks.Add( new PatchChunk( Hash: hash, Size: data.Length ) );
        file.AppendData( data );
        length += data.Length;

        // Add returns false for a hash that was already known or written, so only new pieces reach
        // the disk.
        if ( written.Add( hash ) )
        {
          // The piece is compressed and stored under its hash.
          String target = PatchPaths.Under( output, ChunkStore.PathOf( hash ) );
          Directory.CreateDirectory( Path.GetDirectoryName( target )! );
          // The stored file holds compressed bytes, while the hash and the size were taken from
          // the piece before compression.
          File.WriteAllBytes( target, ChunkStore.Compress( data ) );
        }
      }
    }

    // The size is the sum of the pieces, and the hash runs over all of them in order, so it equals
    // the hash of the whole file. An empty file gets no pieces and the hash of no data.
    return new PatchFile( Path: relative, Size: length, Sha256: Convert.ToHexStringLower( file.GetHashAndReset() ), Chunks: chunks );
  }
}
