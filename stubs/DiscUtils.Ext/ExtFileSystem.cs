// Stand-in for DiscUtils.Ext, which no registry here serves: a read-only reader of ext2, ext3 and
// ext4 file systems on DiscUtils.Core's ReadOnlyDiscFileSystem, with only what
// ChromeOsMaxxAudioExtractor reaches. File data comes through extent trees (ext4) and through
// direct and indirect block maps (ext2, ext3); a directory is read by a linear scan of its blocks,
// so hashed directories read as well. No writing, no journal.
using System.Buffers.Binary;
using System.Text;
using DiscUtils.Streams;

namespace DiscUtils.Ext;

public sealed class ExtFileSystem : ReadOnlyDiscFileSystem
{
    private const uint RootInode = 2;
    private const uint ExtentsFlag = 0x80000;
    private const int TypeMask = 0xF000, TypeDirectory = 0x4000, TypeFile = 0x8000;

    private readonly Stream _stream;
    private readonly byte[] _superblock = new byte[1024];
    private readonly int _blockSize;
    private readonly uint _inodesPerGroup;
    private readonly int _inodeSize;
    private readonly int _descriptorSize;
    private readonly long _descriptorTable;

    public ExtFileSystem(Stream stream)
    {
        _stream = stream;
        ReadAt(1024, _superblock, 0, _superblock.Length);
        if (U16(_superblock, 0x38) != 0xEF53)
        {
            throw new IOException("Not an ext2, ext3 or ext4 file system");
        }

        _blockSize = 1024 << (int)U32(_superblock, 0x18);
        _inodesPerGroup = U32(_superblock, 0x28);
        _inodeSize = U32(_superblock, 0x4C) == 0 ? 128 : U16(_superblock, 0x58);
        // The 64bit feature widens the group descriptors to the size that the superblock gives.
        _descriptorSize = (U32(_superblock, 0x60) & 0x80) != 0 ? U16(_superblock, 0xFE) : 32;
        // The descriptors start in the block after the superblock's.
        _descriptorTable = U32(_superblock, 0x14) + 1;
    }

    public override string FriendlyName => "EXT-family";

    public override string VolumeLabel => Encoding.UTF8.GetString(_superblock, 0x78, 16).TrimEnd('\0');

    public override long Size => throw new NotSupportedException();

    public override long UsedSpace => throw new NotSupportedException();

    public override long AvailableSpace => throw new NotSupportedException();

    public override bool DirectoryExists(string path) => Find(path) is { } inode && Type(inode) == TypeDirectory;

    public override bool FileExists(string path) => Find(path) is { } inode && Type(inode) == TypeFile;

    public override FileAttributes GetAttributes(string path) =>
        Type(Get(path)) == TypeDirectory ? FileAttributes.Directory : FileAttributes.Normal;

    public override long GetFileLength(string path) => Length(Get(path));

    public override SparseStream OpenFile(string path, FileMode mode, FileAccess access)
    {
        if (mode != FileMode.Open || access != FileAccess.Read)
        {
            throw new UnauthorizedAccessException("The ext file system is read only");
        }

        var inode = Get(path);
        if (Type(inode) != TypeFile)
        {
            throw new FileNotFoundException("Not a file: " + path);
        }

        return SparseStream.FromStream(new MemoryStream(ReadData(inode), false), Ownership.Dispose);
    }

    public override string[] GetFileSystemEntries(string path)
    {
        var directory = Get(path);
        if (Type(directory) != TypeDirectory)
        {
            throw new DirectoryNotFoundException("Not a directory: " + path);
        }

        return Entries(directory).Select(e => path.TrimEnd('\\', '/') + "\\" + e.Name).ToArray();
    }

    /// <summary>
    /// Pattern searches throw NotSupportedException in this stub. The DiscUtils.Ext file system
    /// filters the entries by the pattern instead.
    /// </summary>
    public override string[] GetFileSystemEntries(string path, string searchPattern) => throw new NotSupportedException();

    public override string[] GetDirectories(string path, string searchPattern, SearchOption searchOption) =>
        throw new NotSupportedException();

    /// <summary>
    /// Recursive and pattern file listings throw here, unlike DiscUtils, where the file system
    /// walks the tree and returns the matching files.
    /// </summary>
    public override string[] GetFiles(string path, string searchPattern, SearchOption searchOption) =>
        throw new NotSupportedException();

    public override DateTime GetCreationTimeUtc(string path) => throw new NotSupportedException();

    public override DateTime GetLastAccessTimeUtc(string path) => throw new NotSupportedException();

    /// <summary>
    /// Timestamps throw NotSupportedException in this stub, whereas DiscUtils.Ext reads them from
    /// the inode.
    /// </summary>
    public override DateTime GetLastWriteTimeUtc(string path) => throw new NotSupportedException();

    private static ushort U16(byte[] b, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(offset));

    private static uint U32(byte[] b, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(offset));

    private static int Type(byte[] inode) => U16(inode, 0x00) & TypeMask;

    private static long Length(byte[] inode) => U32(inode, 0x04) | (long)U32(inode, 0x6C) << 32;

    private void ReadAt(long offset, byte[] buffer, int index, int count)
    {
        _stream.Position = offset;
        _stream.ReadExactly(buffer, index, count);
    }

    private byte[] ReadBlock(long block)
    {
        var buffer = new byte[_blockSize];
        ReadAt(block * _blockSize, buffer, 0, _blockSize);
        return buffer;
    }

    /// <summary>The first 128 bytes of an inode, which hold every field read here.</summary>
    private byte[] ReadInode(uint number)
    {
        uint group = (number - 1) / _inodesPerGroup, index = (number - 1) % _inodesPerGroup;
        var descriptor = new byte[_descriptorSize];
        ReadAt(_descriptorTable * _blockSize + (long)group * _descriptorSize, descriptor, 0, _descriptorSize);
        long table = U32(descriptor, 0x08) | (_descriptorSize >= 64 ? (long)U32(descriptor, 0x28) << 32 : 0);
        var inode = new byte[128];
        ReadAt(table * _blockSize + (long)index * _inodeSize, inode, 0, inode.Length);
        return inode;
    }

    private byte[]? Find(string path)
    {
        var inode = ReadInode(RootInode);
        foreach (var part in path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (Type(inode) != TypeDirectory)
            {
                return null;
            }

            var entry = Entries(inode).FirstOrDefault(e => e.Name == part);
            if (entry.Inode == 0)
            {
                return null;
            }

            inode = ReadInode(entry.Inode);
        }

        return inode;
    }

    private byte[] Get(string path) => Find(path) ?? throw new FileNotFoundException("Not found: " + path);

    /// <summary>A directory's entries but . and ..; entries of inode 0 (free space, hash tree nodes) are skipped.</summary>
    private IEnumerable<(string Name, uint Inode)> Entries(byte[] directory)
    {
        var data = ReadData(directory);
        for (int pos = 0; pos + 8 <= data.Length;)
        {
            uint inode = U32(data, pos);
            int recordLength = U16(data, pos + 4), nameLength = data[pos + 6];
            if (recordLength == 0)
            {
                break;
            }

            var name = Encoding.UTF8.GetString(data, pos + 8, nameLength);
            if (inode != 0 && name != "." && name != "..")
            {
                yield return (name, inode);
            }

            pos += recordLength;
        }
    }

    private byte[] ReadData(byte[] inode)
    {
        var data = new byte[Length(inode)];
        if ((U32(inode, 0x20) & ExtentsFlag) != 0)
        {
            ReadExtents(inode, 0x28, data);
        }
        else
        {
            long pos = 0;
            for (int i = 0; i < 15 && pos < data.Length; i++)
            {
                // Twelve direct blocks, then a single, a double and a triple indirect one.
                pos = ReadMapped(U32(inode, 0x28 + 4 * i), i < 12 ? 0 : i - 11, data, pos);
            }
        }

        return data;
    }

    /// <summary>Copies the data under an extent tree node; holes and uninitialized extents stay zero.</summary>
    private void ReadExtents(byte[] node, int offset, byte[] data)
    {
        int entries = U16(node, offset + 2), depth = U16(node, offset + 6);
        for (int i = 0; i < entries; i++)
        {
            int entry = offset + 12 + 12 * i;
            if (depth > 0)
            {
                ReadExtents(ReadBlock(U32(node, entry + 4) | (long)U16(node, entry + 8) << 32), 0, data);
                continue;
            }

            int length = U16(node, entry + 4);
            if (length <= 32768)
            {
                Copy(U32(node, entry + 8) | (long)U16(node, entry + 6) << 32, data,
                    (long)U32(node, entry) * _blockSize, (long)length * _blockSize);
            }
        }
    }

    /// <summary>Copies the data under a block map entry of the given indirection level and returns
    /// the file position after it; a zero entry is a hole.</summary>
    private long ReadMapped(uint block, int level, byte[] data, long pos)
    {
        if (level == 0)
        {
            if (block != 0)
            {
                Copy(block, data, pos, _blockSize);
            }

            return pos + _blockSize;
        }

        if (block == 0)
        {
            return pos + (long)Math.Pow(_blockSize / 4, level) * _blockSize;
        }

        var map = ReadBlock(block);
        for (int i = 0; i < _blockSize / 4 && pos < data.Length; i++)
        {
            pos = ReadMapped(U32(map, 4 * i), level - 1, data, pos);
        }

        return pos;
    }

    private void Copy(long block, byte[] data, long pos, long length)
    {
        long count = Math.Min(length, data.Length - pos);
        if (count > 0)
        {
            ReadAt(block * _blockSize, data, (int)pos, (int)count);
        }
    }
}
