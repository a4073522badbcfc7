/*
 * Parses framed replies from a serial device and builds framed commands for it. Recv appends each
 * chunk read from the port to globBuffer and runs a three-state parser: find the SET: header, read
 * the function code, then read the body. The parser state persists across calls, so a frame split
 * over several DataReceived events is finished later, and each complete frame becomes a NetData
 * passed to Handler. Write(NetData) turns set bits of its code into frames built in a per-thread
 * WriteHelper, sends each one through Write(byte[]), and waits on this object's monitor for a
 * reply.
 */
using System;
using System.Net;
using System.Threading;
using System.IO.Ports;
using com.mytools.framework.tools.collection;
using com.mytools.framework.collection;

namespace com.fendador.entity {
	
	public class SerialNetSetHandler{
		public delegate void BizHanlder(NetData netData);
		public delegate void OriginRevHandler(byte[] msg,int offset,int length);
		public delegate void OriginWriteHandler(byte[] msg,int offset,int length);
		
		/// <summary>
		/// Called synchronously from Recv, on whichever thread raised the serial event, once per
		/// complete frame.
		/// </summary>
		public BizHanlder Handler{get;set;}
		/// <summary>
		/// Gets every raw chunk as soon as it is read, before parsing.
		/// </summary>
		public OriginRevHandler OrigRHandler{get;set;}
		/// <summary>
		/// Must be set before any write, since Write(byte[]) invokes it directly after sending.
		/// </summary>
		public OriginWriteHandler OrigWHandler{get;set;}
		
		/// <summary>
		/// Holds received bytes not yet consumed by the parser; each state removes bytes from the
		/// front as it uses them.
		/// </summary>
		private ByteArrayCollection globBuffer = ByteArrayCollection.Allocate(1024);
		
		/// <summary>
		/// Parser state: 0 searches for the header, 1 waits for the function code byte, 2 waits for
		/// bodySize bytes.
		/// </summary>
		private int status = 0;
		/// <summary>
		/// functionCode and bodySize carry the frame from state 1 into state 2; -1 means no frame
		/// is in progress.
		/// </summary>
		private int functionCode = -1;
		private int bodySize = -1;

		/// <summary>
		/// Marker that starts every frame, both received and sent.
		/// </summary>
		private static byte[] HEADER = new byte[]{(byte)'S',(byte)'E',(byte)'T',(byte)':'};
		
		/// <summary>
		/// Used only to report command timeouts, so Write(NetData) needs the constructor that sets
		/// it.
		/// </summary>
		private SerialTool.Tools tools;
		public SerialPort SerialPort{get;set;}
		
		public SerialNetSetHandler():base(){
			
		}
		
		public SerialNetSetHandler(SerialTool.Tools tools):base(){
			this.tools = tools;
		}
		/// <summary>
		/// Works in two phases: it first drains the port, then parses as many whole frames as are
		/// buffered, stopping as soon as the current state lacks bytes.
		/// </summary>
		public void Recv(object sender, SerialDataReceivedEventArgs e){
			if(sender is SerialPort){
					SerialPort serialPort = (SerialPort)sender;
					
					byte[] buffer = new byte[128];
					// Reads in 128-byte chunks until the port reports nothing pending, so one
					// event may append several chunks.
					while(serialPort.BytesToRead > 0){
						
							int len = serialPort.Read(buffer,0,buffer.Length);
							this.globBuffer.Put(buffer,0,len);
							
								// A null OrigRHandler or any exception it throws is caught here,
								// so the bytes still reach the parser.
								try {
									OrigRHandler.Invoke(buffer,0,len);
								} catch (Exception) {
									
								}
							
						
					}

					bool flag = true;
					while(flag){
						switch(status){
							case 0:
								// Waits for at least 6 bytes before checking the header. On a
								// mismatch it drops one byte and retries, so "xSET:" costs one
								// drop and then matches.
								if(globBuffer.Length() >5){
									byte[] lookup = globBuffer.Peep(0,4);
									if(ByteUtil.Equal(HEADER,lookup)){
										status = 1;
										globBuffer.GetBytes(4);
									}else{
										globBuffer.GetBytes(1);
									}
								}else{
									flag = false;
								}
								break;
							case 1:
								// Needs at least 2 buffered bytes before taking the one-byte
								// function code.
								if(globBuffer.Length()>1){
									functionCode = globBuffer.GetByte();
									if(functionCode == 3){
										// Code 3 carries 4+4+6+4+2+4+2+8 = 34 parameter bytes plus
										// a 2-byte CRC, 36 in total; code 6 carries work mode and
										// serial type plus the CRC, 4; every other code carries only
										// the 2-byte CRC.
										bodySize = 36;
									}else if(functionCode == 6){
										bodySize = 4;
									}else{
										bodySize = 2;
									}
									
									status = 2;
								}else{
									flag = false;
								}
								break;
							case 2:
								// Nothing is consumed until the whole body, CRC included, is
								// buffered, so a partial body is simply retried on a later event.
								if(globBuffer.Length()>=bodySize){
									NetData netData = new NetData();
									netData.code = functionCode;
									switch(functionCode){
											case 3:
												
												// Read order is gateway, mask, MAC, local IP and
												// port, remote IP and port, then device id.
												netData.gateWay = new IPAddress(globBuffer.GetBytes(4));
												netData.mask = new IPAddress(globBuffer.GetBytes(4));
												netData.mac = globBuffer.GetBytes(6);
												netData.localAddr = new IPAddress(globBuffer.GetBytes(4));
												netData.localPort = ByteUtil.Byte2Int(globBuffer.GetBytes(2));
												netData.remoteAddr = new IPAddress(globBuffer.GetBytes(4));
												netData.remotePort = ByteUtil.Byte2Int(globBuffer.GetBytes(2));
												netData.deviceid = ByteUtil.Byte2Long(globBuffer.GetBytes(8));
												break;
											case 6:
												netData.workMode = globBuffer.GetByte();
												netData.serialType = globBuffer.GetByte();
												break;
									}

									// Every code ends with the 2-byte CRC, stored as received. The
									// parser returns to header search before Handler runs.
									netData.crc = ByteUtil.Byte2Int(globBuffer.GetBytes(2));
									status = 0;
									if(Handler!=null){
										Handler.Invoke(netData);
									}
								}else{
									flag = false;
								}
								break;
						}
					}
			}
		}
		
		/// <summary>
		/// Empties the receive buffer and puts the parser back into header search, dropping any
		/// half-read frame.
		/// </summary>
		public void Clear(){
			globBuffer.Clear();
			status = 0;
			functionCode = -1;
			bodySize = -1;
		}
		
		/// <summary>
		/// Milliseconds each command in Write(NetData) waits for its reply before reporting a
		/// timeout and going on to the next bit.
		/// </summary>
		int timeout = 5000;
		/// <summary>
		/// Each set bit in data.code sends one command in a fixed order: bit 24 device id, 23 local
		/// network, 22 remote server, 21 read parameters, 20 baud rate, 15 read mode, 14 set mode.
		/// Each command is sent while it holds this object's lock, so the answer's Pulse can't come
		/// before its wait; it then waits up to timeout ms for that Pulse, then sleeps 100 ms.
		/// </summary>
		public void Write(NetData data){
			// Every command frame is SET:, the command number, its payload, then a CRC16 over all
			// preceding bytes. Result() empties the helper, so the bytes are written back before
			// the CRC is appended.
			if((data.code & (1<<24)) >0)
			{
				writeHelper.Clear();
				writeHelper.Write(HEADER);
				writeHelper.Write(7);
				// The device id goes out as two ints, high 32 bits first, then low 32 bits.
				writeHelper.WriteInt((int)((data.deviceid>>32) & 0xffffffff));
				writeHelper.WriteInt((int)(data.deviceid & 0xffffffff));
				byte[] item = writeHelper.Result();
				writeHelper.Write(item);
				writeHelper.Write(ByteUtil.Short2Byte((short)ByteUtil.CRC16(item,0,item.Length)));
				item = writeHelper.Result();
				lock(this){
					this.Write(item);
					// Monitor.Wait releases the lock while waiting, which lets the thread handling
					// the reply take it to Pulse. A false result means timeout, reported through
					// tools.Err.
					if(!Monitor.Wait(this,timeout)){
						tools.Err("设置网关编号超时");
					}else{
						Thread.Sleep(100);
					}
				}			
			}
			if((data.code &  (1<<23))>0)
			{
				writeHelper.Clear();
				writeHelper.Write(HEADER);
				writeHelper.Write(1);
				writeHelper.Write(data.gateWay.GetAddressBytes());
				writeHelper.Write(data.mask.GetAddressBytes());
				writeHelper.Write(data.mac);
				writeHelper.Write(data.localAddr.GetAddressBytes());
				writeHelper.Write(ByteUtil.Short2Byte((short)data.localPort));

				byte[] item = writeHelper.Result();
				writeHelper.Write(item);
				writeHelper.Write(ByteUtil.Short2Byte((short)ByteUtil.CRC16(item,0,item.Length)));
				item = writeHelper.Result();

				lock(this){
					this.Write(item);
					if(!Monitor.Wait(this,timeout)){
						tools.Err("设置本地网络参数超时");
					}else{
						Thread.Sleep(100);
					}
				}
			}
			if((data.code &  (1<<22))>0)
			{
				writeHelper.Clear();
				writeHelper.Write(HEADER);
				writeHelper.Write(2);
				writeHelper.Write(data.remoteAddr.GetAddressBytes());
				writeHelper.Write(ByteUtil.Short2Byte((short)data.remotePort));

				byte[] item = writeHelper.Result();
				writeHelper.Write(item);
				writeHelper.Write(ByteUtil.Short2Byte((short)ByteUtil.CRC16(item,0,item.Length)));
				item = writeHelper.Result();
				lock(this){
					this.Write(item);
					if(!Monitor.Wait(this,timeout)){
						tools.Err("设置远程网络参数超时");
					}else{
						Thread.Sleep(100);
					}
				}
			}
			if((data.code & (1<<21))>0)
			{
				writeHelper.Clear();
				writeHelper.Write(HEADER);
				// The read request has no payload, only header, command number and CRC.
				writeHelper.Write(3);

				byte[] item = writeHelper.Result();
				writeHelper.Write(item);
				writeHelper.Write(ByteUtil.Short2Byte((short)ByteUtil.CRC16(item,0,item.Length)));
				item = writeHelper.Result();

				lock(this){
					this.Write(item);
					if(!Monitor.Wait(this,timeout)){
						tools.Err("读取参数超时");
					}else{
						Thread.Sleep(100);
					}
				}
			}
			if((data.code &  (1<<20)) > 0)
			{
				writeHelper.Clear();
				writeHelper.Write(HEADER);
				writeHelper.Write(4);


				// Encodes the baud rate as an index: divide by 2400, then count halvings until
				// zero. 9600 gives 4, 2, 1, 0, so m = 3; 115200 gives m = 6; anything below 2400
				// gives 0.
				int rate = data.rate;
				int m = 0;
				rate /= 2400;
				while(rate>0){
					rate/=2;
					m++;
				}
				
				writeHelper.Write(m);

				byte[] item = writeHelper.Result();
				writeHelper.Write(item);
				writeHelper.Write(ByteUtil.Short2Byte((short)ByteUtil.CRC16(item,0,item.Length)));
				item = writeHelper.Result();

				lock(this){
					this.Write(item);
					if(!Monitor.Wait(this,timeout)){
						tools.Err("设置波特率超时");
					}else{
						Thread.Sleep(100);
					}
				}
			}
			// Bit 15 sends command 6 with no payload.
			if((data.code &  (1<<15))>0)
			{
				writeHelper.Clear();
				writeHelper.Write(HEADER);
				writeHelper.Write(6);

				byte[] item = writeHelper.Result();
				writeHelper.Write(item);
				writeHelper.Write(ByteUtil.Short2Byte((short)ByteUtil.CRC16(item,0,item.Length)));
				item = writeHelper.Result();

				lock(this){
					this.Write(item);
					if(!Monitor.Wait(this,timeout)){
						tools.Err("读取参数超时");
					}else{
						Thread.Sleep(100);
					}
				}
			}
			// Bit 14 sends command 5 with work mode and serial type. Its timeout returns, which
			// ends Write, since this is the last bit checked.
			if((data.code &  ( 1<<14)) > 0)
			{
				writeHelper.Clear();
				writeHelper.Write(HEADER);
				writeHelper.Write(5);
				writeHelper.Write(data.workMode);
				writeHelper.Write(data.serialType);

				byte[] item = writeHelper.Result();
				writeHelper.Write(item);
				writeHelper.Write(ByteUtil.Short2Byte((short)ByteUtil.CRC16(item,0,item.Length)));
				item = writeHelper.Result();
				
			    lock(this){
					this.Write(item);
					if(!Monitor.Wait(this,timeout)){
						tools.Err("设置参数超时");
						return;
					}
					Thread.Sleep(100);
				}				
				
				
			}
		}
		
		/// <summary>
		/// Sends the frame on SerialPort, then echoes the same bytes to OrigWHandler.
		/// </summary>
		public void Write(byte[] data){
			SerialPort.Write(data,0,data.Length);
			OrigWHandler.Invoke(data,0,data.Length);
		}
		
		/// <summary>
		/// Shared by every Write(NetData) call. Its buffer is per-thread, so callers on different
		/// threads don't mix bytes.
		/// </summary>
		private WriteHelper writeHelper = new WriteHelper();
	}
	
	/// <summary>
	/// Used in both directions: Recv fills the fields for codes 3 and 6, while Write reads them
	/// according to the bits set in code.
	/// </summary>
	public class NetData{
		public IPAddress gateWay;
		public IPAddress mask;
		public byte[] mac;
		public IPAddress localAddr;
		public int localPort;
		public IPAddress remoteAddr;
		public int remotePort;
		public int crc;
		/// <summary>
		/// From Recv this is the received function code; passed to Write it is a bitmask of
		/// commands to send.
		/// </summary>
		public int code;
		/// <summary>
		/// Read only by Write, which turns it into a baud index.
		/// </summary>
		public int rate;
		public int workMode;
		public int serialType;
		public long deviceid;
	}
	
	/// <summary>
	/// Byte builder whose buffer lives in a ThreadLocal, so each thread appends to and drains its
	/// own ByteArrayCollection.
	/// </summary>
	public class WriteHelper{

		
		private System.Threading.ThreadLocal<ByteArrayCollection> buffer = new System.Threading.ThreadLocal<ByteArrayCollection>();
		
		/// <summary>
		/// Prebuilt encodings of 0 and 1 that WriteInt reuses instead of converting each time.
		/// </summary>
		private static byte[] zero;
		private static byte[] one;
		
		static WriteHelper(){
			zero = ByteUtil.Int2Byte(0);
			one = ByteUtil.Int2Byte(1);
		}
		public void Write(byte[] content){
			
			// On a thread's first use no buffer exists yet, so Clear creates it; the other writers
			// do the same.
			ByteArrayCollection arr = buffer.Value;
			if(arr == null){
				this.Clear();
				arr = buffer.Value;
			}
			arr.Put(content);

		}
		
		public void Write(int content){

			ByteArrayCollection arr = buffer.Value;
			
			if(arr == null){
				this.Clear();
				arr = buffer.Value;
			}
			arr.Put(content);

		}
		public void WriteInt(int content){
			ByteArrayCollection arr = buffer.Value;
			
			if(arr == null){
				this.Clear();
				arr = buffer.Value;
			}
			if(content == 0){
				arr.Put(zero);
				return; 
			} 
			if(content == 1){
				arr.Put(one);
				return;
			}
			arr.Put(ByteUtil.Int2Byte(content));


		}
		/// <summary>
		/// Returns null if this thread has never written or cleared. Otherwise it returns the
		/// buffered bytes and empties the buffer in finally, so the next frame starts fresh.
		/// </summary>
		public byte[] Result(){
			ByteArrayCollection arr = buffer.Value;
			
			if(arr == null){
				return null;
			}
			try{
				return arr.GetBytes();
			}finally{
				if(arr!=null){
					this.Clear();
				}
			}
		}
		
		public void Clear(){
			ByteArrayCollection arr = buffer.Value;
			
			if(arr == null){
				// Created with capacity 512 the first time a thread needs it.
				arr = ByteArrayCollection.Allocate(512,false);
				buffer.Value = arr;
			}
			arr.Clear();
		}
	}
}
