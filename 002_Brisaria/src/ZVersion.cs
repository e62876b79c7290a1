/*
 * An immutable four-part version number whose parts are each checked to be non-negative when
 * constructed. Equality and the == and != operators compare all four parts. CompareTo orders
 * versions part by part from major to revision, so it agrees with Equals. ToString renders the
 * parts as major.minor.build.revision.
 */
namespace Brisaria
{
	public struct ZVersion : System.IEquatable<ZVersion>, System.IComparable<ZVersion>, System.IComparable
	{
		private readonly int _major;
		private readonly int _minor;
		private readonly int _build;
		private readonly int _revision;

		public ZVersion(int major, int minor, int build, int revision)
		{
			if (major < 0)
			{
				throw new System.ArgumentOutOfRangeException("major");
			}
			if (minor < 0)
			{
				throw new System.ArgumentOutOfRangeException("minor");
			}
			if (build < 0)
			{
				throw new System.ArgumentOutOfRangeException("build");
			}
			if (revision < 0)
			{
				throw new System.ArgumentOutOfRangeException("revision");
			}
			_major = major;
			_minor = minor;
			_build = build;
			_revision = revision;
		}

		public static bool operator ==(ZVersion v1, ZVersion v2)
		{
			return v1.Equals(v2);
		}

		public static bool operator !=(ZVersion v1, ZVersion v2)
		{
			return !(v1 == v2);
		}

		public int Major => _major;

		public int Minor => _minor;

		public int Build => _build;

		public int Revision => _revision;

		public bool Equals(ZVersion other)
		{
			return
			(
				_major == other._major &&
				_minor == other._minor &&
				_build == other._build &&
				_revision == other._revision
			);
		}

		public int CompareTo(ZVersion other)
		{
			if (_major != other._major)
			{
				if (_major > other._major)
				{
					return 1;
				}
				return -1;
			}
			if (_minor != other._minor)
			{
				if (_minor > other._minor)
				{
					return 1;
				}
				return -1;
			}
			if (_build != other._build)
			{
				if (_build > other._build)
				{
					return 1;
				}
				return -1;
			}
			if (_revision == other._revision)
			{
				return 0;
			}
			if (_revision > other._revision)
			{
				return 1;
			}
			return -1;
		}

		public override bool Equals(object obj)
		{
			if (obj is ZVersion)
			{
				ZVersion version = (ZVersion)obj;
				return Equals(version);
			}
			return false;
		}

		public override int GetHashCode()
		{
			return 0 | ((_major & 0xF) << 28) | ((_minor & 0xFF) << 20) | ((_build & 0xFF) << 12) | (_revision & 0xFFF);
		}

		public override string ToString()
		{
			return string.Format(
				"{0}.{1}.{2}.{3}",
				Major,
				Minor,
				Build,
				Revision
			);
		}

		int System.IComparable.CompareTo(object obj)
		{
			// A null argument also fails this test, so it throws instead of being ordered.
			if (!(obj is ZVersion))
			{
				throw new System.ArgumentException("obj is not a ZVersion", "obj");
			}
			return CompareTo((ZVersion)obj);
		}
	}
}
