using System;
using System.IO;
using System.Runtime.InteropServices;

namespace caltatra.DevTools.Communication.SerialPort
{
	/// <summary>
	/// A reader on an I2C bus through the Linux i2c-dev node named by PortName. Each write goes to
	/// the device at I2C_Address. Line settings are ignored.
	/// </summary>
	public class I2CSerialPort : BASESerialPort
	{
		private const int O_RDWR = 2;
		private const uint I2C_SLAVE = 0x0703;
		private const uint FIONREAD = 0x541B;

		[DllImport("libc", SetLastError = true)]
		private static extern int open(string _path, int _flags);

		[DllImport("libc", SetLastError = true)]
		private static extern int close(int _fd);

		[DllImport("libc", SetLastError = true)]
		private static extern IntPtr read(int _fd, byte[] _buffer, UIntPtr _count);

		[DllImport("libc", SetLastError = true)]
		private static extern IntPtr write(int _fd, byte[] _buffer, UIntPtr _count);

		// ioctl is looked up in the process's global symbols, as a C program's call would be, so
		// an ioctl preloaded with LD_PRELOAD (the test shim, stubs/ptyshim) is the one called.
		[DllImport("__Internal", SetLastError = true)]
		private static extern int ioctl(int _fd, UIntPtr _request, IntPtr _arg);

		[DllImport("__Internal", SetLastError = true)]
		private static extern int ioctl(int _fd, UIntPtr _request, out int _arg);

		private int m_fd = -1;

		/// <summary>
		/// The 7-bit address of the device the next writes go to.
		/// </summary>
		public byte I2C_Address { get; set; }

		/// <summary>
		/// A port on /dev/i2c-1.
		/// </summary>
		public I2CSerialPort()
		{
			PortName = "/dev/i2c-1";
		}

		/// <summary>
		/// True while the node is open.
		/// </summary>
		public override bool IsOpen
		{
			get { return m_fd >= 0; }
		}

		/// <summary>
		/// Received bytes not read yet; 0 while closed or when the node cannot tell.
		/// </summary>
		public override int BytesToRead
		{
			get
			{
				int count;
				if (m_fd < 0 || ioctl(m_fd, new UIntPtr(FIONREAD), out count) < 0)
				{
					return 0;
				}
				return count;
			}
		}

		/// <summary>
		/// Opens the node named PortName.
		/// </summary>
		public override void Open()
		{
			int fd = open(PortName, O_RDWR);
			if (fd < 0)
			{
				throw new IOException("Cannot open " + PortName + ", errno " + Marshal.GetLastWin32Error());
			}
			m_fd = fd;
		}

		/// <summary>
		/// Closes the node.
		/// </summary>
		public override void Close()
		{
			if (m_fd >= 0)
			{
				close(m_fd);
				m_fd = -1;
			}
		}

		/// <summary>
		/// Reads up to _count received bytes.
		/// </summary>
		public override int Read(byte[] _buffer, int _offset, int _count)
		{
			byte[] data = new byte[_count];
			int count = (int)read(m_fd, data, new UIntPtr((uint)_count));
			if (count < 0)
			{
				throw new IOException("I2C read failed, errno " + Marshal.GetLastWin32Error());
			}
			Array.Copy(data, 0, _buffer, _offset, count);
			return count;
		}

		/// <summary>
		/// Selects the device at I2C_Address and writes _count bytes of _buffer from _offset.
		/// </summary>
		public override void Write(byte[] _buffer, int _offset, int _count)
		{
			if (ioctl(m_fd, new UIntPtr(I2C_SLAVE), new IntPtr(I2C_Address)) < 0)
			{
				throw new IOException("I2C address not set, errno " + Marshal.GetLastWin32Error());
			}
			byte[] data = new byte[_count];
			Array.Copy(_buffer, _offset, data, 0, _count);
			if ((int)write(m_fd, data, new UIntPtr((uint)_count)) != _count)
			{
				throw new IOException("I2C write failed, errno " + Marshal.GetLastWin32Error());
			}
		}
	}
}
