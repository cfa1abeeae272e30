/*
 * Builds the J1939 frames for reprogramming the module at moduleAddress from source 0xF9: DM14
 * memory-access requests, transport-protocol announce and data packets, and global broadcast stop
 * and start frames. The DM14 requests all go through constructDM14Message. The multi-packet
 * helpers only place the caller's slices and sequence numbers and add padding. Every builder
 * returns a new message marked as a 29-bit extended frame.
 */
using System;
using System.IO;

namespace SOLMEDEX.Programming
{
	public static class ProgrammingHelper
	{
		public enum PointerType
		{
			PointerType_Direct = (0x00),
			PointerType_Special = (0x01)
		}

		public enum CommandType
		{
			CommandType_Erase = (0x00),
			CommandType_Read = (0x01),
			CommandType_Write = (0x02),
			CommandType_StatusRequest = (0x03),
			CommandType_Completed = (0x04),
			CommandType_Failed = (0x05),
			CommandType_BootLoad = (0x06),
			CommandType_EDCPGen = (0x07)
		}

		/// <summary>
		/// Returns an empty default message when the file is missing or the name does not end in
		/// .s19 or .S19. A name shorter than four characters throws from Substring. hwId travels in
		/// the key field.
		/// </summary>
		public static J1939Msg reprogrammingRequest(string fileName, byte id, ushort hwId)
		{
			J1939Msg msg = new J1939Msg();
			if (File.Exists(fileName))
			{
				var extension = fileName.Substring(fileName.Length - 4);
				if (extension == ".s19" || extension == ".S19")
				{
					// construct reprogramming request meessage
					// DM14 Message
					msg = constructDM14Message(0x00, 0x18000000, PointerType.PointerType_Special, CommandType.CommandType_BootLoad, id, 0x00000000, hwId, 0x01);
				}
			}
			return msg;
		}

		public static J1939Msg securityResponse(byte moduleAddress, ushort moduleSeed)
		{
			// The sum is computed as an int and truncated to 16 bits. For seed 0x1234, ~seed is
			// 0xEDCB; adding 0x6A4D gives 0x15818, so the key is 0x5818.
			ushort key = (ushort)(~moduleSeed + 0x6a4d);
			return constructDM14Message(0x00, 0x18000000, PointerType.PointerType_Special, CommandType.CommandType_BootLoad, moduleAddress, 0x00000000, key, 0x01);
		}

		public static J1939Msg reprogrammingSetupRequest(ushort memoryLength, byte moduleAddress, uint memoryPointer)
		{
			return constructDM14Message(memoryLength, 0x00000000, PointerType.PointerType_Direct, CommandType.CommandType_Write, moduleAddress, memoryPointer, 0xFFFF, 0x00);
		}

		public static J1939Msg requestToSendMultiPacketBlock(byte moduleAddress, ushort totalMessageSize, byte totalNumPackets)
		{
			// Control byte 0x10 opens the announcement and the size goes low byte first. The last
			// three bytes name the carried PGN 0x00D700, low byte first.
			return new J1939Msg()
			{
				CANID = (uint)((0xEC << 16) | (moduleAddress << 8)) | 0xF9,
				Payload =
				{
					0x10,
					(byte)totalMessageSize,
					(byte)(totalMessageSize >>  8),
					(byte)totalNumPackets,
					0x93,
					(byte)(0x00),
					0xD7,
					(byte)0x00
				},
				isExtendedMsg = true
			};
		}

		/// <summary>
		/// Starts sequence 1 with a 0xFF byte ahead of the data, so at most six program bytes fit
		/// in the eight-byte frame; shorter slices are padded with 0xFF.
		/// </summary>
		public static J1939Msg firstMessageOfMultiPacketTransfer(byte moduleAddress, byte[] programData, long length)
		{
			J1939Msg msg = new J1939Msg();
			msg.CANID = (uint)((0xEB << 16) | (moduleAddress << 8)) | 0xF9;
			msg.Payload.Add(0x01);
			msg.Payload.Add(0xFF);
			for (int i = 0; i < length; i++)
			{
				msg.Payload.Add(programData[i]);
			}
			while (msg.Payload.Count < 8)
				msg.Payload.Add(0xFF);
			msg.isExtendedMsg = true;
			return msg;
		}

		/// <summary>
		/// Adds no padding, so the frame is eight bytes only when exactly seven data bytes are
		/// passed.
		/// </summary>
		public static J1939Msg intermediateMessageOfMultiPacketTransfer(byte moduleAddress, byte sequenceNumber, byte[] programData, long length)
		{
			J1939Msg msg = new J1939Msg();
			msg.CANID = (uint)((0xEB << 16) | (moduleAddress << 8)) | 0xF9;
			msg.Payload.Add(sequenceNumber);
			for (int i = 0; i < length; i++)
			{
				msg.Payload.Add(programData[i]);
			}
			msg.isExtendedMsg = true;
			return msg;
		}

		/// <summary>
		/// Pads a short final slice with 0xFF up to eight bytes.
		/// </summary>
		public static J1939Msg lastMessageOfMultiPacketTransfer(byte moduleAddress, byte sequenceNumber, byte[] programData, long length)
		{
			J1939Msg msg = new J1939Msg();
			msg.CANID = (uint)((0xEB << 16) | (moduleAddress << 8)) | 0xF9;
			msg.Payload.Add(sequenceNumber);
			for (int i = 0; i < length; i++)
			{
				msg.Payload.Add(programData[i]);
			}
			while(msg.Payload.Count < 8)
				msg.Payload.Add(0xFF);
			msg.isExtendedMsg = true;
			return msg;
		}

		public static J1939Msg requestNewProgramErrorCheck(byte moduleAddress, uint memoryPointer)
		{
			return constructDM14Message(0x00, 0x00000000, PointerType.PointerType_Direct, CommandType.CommandType_EDCPGen, moduleAddress, memoryPointer, 0xFFFF, 0x01);
		}

		public static J1939Msg reprogrammingEvaluation(byte moduleAddress)
		{
			return constructDM14Message(0x00, 0x00000000, PointerType.PointerType_Direct, CommandType.CommandType_Completed, moduleAddress, 0x00000000, 0xFFFF, 0x01);
		}

		/// <summary>
		/// The CANID puts priority above PGN 0xD9, the destination in bits 8–15 and source 0xF9:
		/// priority 0x18000000 with module 0x80 gives 0x18D980F9.
		/// </summary>
		private static J1939Msg constructDM14Message(ushort length, uint priority, PointerType pType, CommandType cType, byte moduleAddress, uint address, ushort key, byte SAE_RESERVED)
		{
			J1939Msg msg = new J1939Msg()
			{
				CANID = (uint)((0xD9 << 16) | (moduleAddress << 8)) | 0xF9 | priority,
				Payload =
				{
					(byte)(length & 0x0FF)
				}
			};
			// Length keeps only 11 bits, with the top three in bits 5–7. Length 0x123 with Direct
			// and Write gives bytes 0x23 and 0x24.
			byte b2 = (byte)(((length >> 8) & 0x7) << 5);
			byte b3 = (byte)((((byte)pType) & 0x1) << 4);
			byte b4 = (byte)((((byte)cType) & 0x7) << 1);
			// SAE_RESERVED is OR-ed unmasked into bit 0, so callers pass only 0 or 1.
			msg.Payload.Add((byte)(((byte)(b2 | b3 | b4) | SAE_RESERVED) & 0xff));
			msg.Payload.Add((byte)(address >> 0 & 0x0FF));
			msg.Payload.Add((byte)(address >> 8 & 0x0FF));
			msg.Payload.Add((byte)(address >> 16 & 0x0FF));
			msg.Payload.Add((byte)(address >> 24 & 0x0FF));
			msg.Payload.Add((byte)(key & 0x0FF));
			msg.Payload.Add((byte)(key >> 8));
			msg.isExtendedMsg = true;
			return msg;
		}

		/// <summary>
		/// Goes to global address 0xFF with PGN 0xDF. It differs from StartBroadcast only in its
		/// first four bytes.
		/// </summary>
		public static J1939Msg StopBroadcast()
		{
			return new J1939Msg()
			{
				isExtendedMsg = true,
				CANID = 0x18DFFFF9,
				Payload =
				{
					0x00,
					0x00,
					0x00,
					0x0F,
					0xFF,
					0xFF,
					0xFF,
					0xFF
				}
			};
		}

		public static J1939Msg StartBroadcast()
		{
			return new J1939Msg()
			{
				isExtendedMsg = true,
				CANID = 0x18DFFFF9,
				Payload =
				{
					0x55,
					0x55,
					0x55,
					0x5F,
					0xFF,
					0xFF,
					0xFF,
					0xFF
				}
			};
		}
	}
}
