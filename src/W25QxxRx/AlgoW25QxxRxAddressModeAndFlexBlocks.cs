using System;
using AlgoApi;
using AlgoFoundation;
using ViperExceptions;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoWinW25.W25QxxRx
{
    /// <summary>
    /// Sends Enter 4-Byte Address Mode, then Write Disable, then confirms through SR3 bit 0 that
    /// the device is in 4-byte mode.
    /// </summary>
    [Serializable]
    public class AlgoW25QxxRx_4ByteAddressMode : IRun
    {
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

		private IAlgoFpgaV04 _api;
        private AlgoW25AlgorithmSettings _parms;

        public bool Optional
        {
            get { return true; }
        }

		public string Name => "Enter 4 Byte Address Mode";

		public bool ModifiesDevice
		{
			get { return true; }
		}

		public bool RunSerial
		{
			get { return false; }
		}

		public bool Enabled { get; set; }

		public AlgoW25QxxRx_4ByteAddressMode(IAlgoFpgaV04 api, AlgoW25AlgorithmSettings parms)
		{
			_api = api;
			_parms = parms;
			Enabled = true;
		}

        public void Run()
		{
			SQspiCommandParameters cmdParams = new SQspiCommandParameters(
				"Enter 4 Byte Address Mode" /* cmdName */, 0xB7 /* cmd */, 1 /* cmdLane */, 0 /* addrLane */, 0 /* dataLane */,
				0 /* addrLength */, 0x00 /* dummyValue */, 0 /* dummyCount */,
				5 /* busyStatusPosition */, 6 /* busyCorrectPolarity */, 
				0xFE /* busyStatusMask */, 0 /* addrValueLength */, 0xFF /* timeoutMicroSec */);

			// Go to 4 Byte Address Mode 
			if (_api.WriteCmdFifoData(cmdParams, 0, new byte[] { }, true, true).Fail)
			{
				// Failure to send the mode command throws at once, so Write Disable is never sent.
				throw new ViperException(ErrorCodes.ParameterError, "Failed to Enter 4 Byte Address Mode");
			}

			// Set the write disable bit
			cmdParams = new SQspiCommandParameters(
				"Write Disable" /* cmdName */, 0x04 /* cmd */, 1 /* cmdLane */, 0 /* addrLane */, 0 /* dataLane */,
				0 /* addrLength */, 0x00 /* dummyValue */, 0 /* dummyCount */,
				5 /* busyStatusPosition */, 6 /* busyCorrectPolarity */, 
				0xFC /* busyStatusMask */, 0 /* addrValueLength */, 0xFF /* timeoutMicroSec */);
			
			if (_api.WriteCmdFifoData(cmdParams, 0, new byte[] { }, false, true).Fail)
			{
				throw new ViperException(ErrorCodes.VerificationError, "Failed to Write Disable");
			}

			// Let us check the 4BYTES = 1 Bit
			cmdParams = new SQspiCommandParameters(
				"Read Status Register 3" /* cmdName */, 0x15 /* cmd */, 1 /* cmdLane */, 0 /* addrLane */, 1 /* dataLane */,
				0 /* addrLength */, 0x00 /* dummyValue */, 0 /* dummyCount */);

			// SR3 bit 0 is read here as the current address mode. If it is still clear, the switch
			// did not take effect, and any later 4-byte command would be misaddressed.
			spiApiResponse readResponse = _api.ReadDataFifo(cmdParams, 0, 1, 1, out byte[] response);
			if (readResponse.Fail)
			{
				throw new ViperException(ErrorCodes.IoFailure, $" Failed to read Status Register 3 - Status: {readResponse.ResponseValue:X}  ");
			}

			if ((response[0] & 0x01) != 0x01)
			{
				throw new ViperException(ErrorCodes.ConstraintError, "Status Register fails to Enter 4 Byte Address Mode");
			}
		}

		/* Do not Validate Operation */
		public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
		{
			return false;
		}

		/* Do not Test Operation */
		public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
		{
			return false;
		}


		/* Operations has no setting or data so GetData routine is not used */
		public byte[] GetData(byte[] dat)
		{
			return null;
		}

		/* Operations has no setting or data so GetData routine is not used */
		public byte[] PutData(byte[] dat)
		{
			return null;
		}

		public string Get(string msg)
		{
			return null;
		}

		public string Put(string cmd)
		{
			return null;
		}

	}

	/// <summary>
	/// Sends the global unlock only when SR3 bit 2 selects individual block locking. Otherwise the
	/// CMP/TB/BP bits protect the array and this step changes nothing.
	/// </summary>
	[Serializable]
	public class AlgoW25QxxRx_ClearFlexBlocks : IRun
	{
		protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

		private IAlgoFpgaV04 _api;
		private AlgoW25AlgorithmSettings _parms;

		public bool Optional
		{
			get { return true; }
		}

		public string Name => "Clear Flex Blocks";

		public bool ModifiesDevice
		{
			get { return true; }
		}

		public bool Enabled { get; set; }

		public bool RunSerial
		{
			get { return false; }
		}

		public AlgoW25QxxRx_ClearFlexBlocks(IAlgoFpgaV04 api, AlgoW25AlgorithmSettings parms)
		{
			_api = api;
			_parms = parms;
			Enabled = true;
		}

		public void Run()
		{
			// Read Status Register 3
			SQspiCommandParameters cmdParams = new SQspiCommandParameters(
				"Read Status Register 3" /* cmdName */, 0x15 /* cmd */, 1 /* cmdLane */, 0 /* addrLane */, 1 /* dataLane */,
				0 /* addrLength */, 0x00 /* dummyValue */, 0 /* dummyCount */);

			spiApiResponse readResponse = _api.ReadDataFifo(cmdParams, 0, 1, 1, out byte[] response);
			if (readResponse.Fail)
			{
				throw new ViperException(ErrorCodes.IoFailure, $" Failed to read Status Register 3 - Status: {readResponse.ResponseValue:X}  ");
			}

			// Check for Write Protection Selection 
			if ((response[0] & 0x04) == 0x04)
			{
				// Unlock all the write protections
				cmdParams = new SQspiCommandParameters(
					"Gloval Flex Block Unlock" /* cmdName */, 0x98 /* cmd */, 1 /* cmdLane */, 0 /* addrLane */, 1 /* dataLane */,
					0 /* addrLength */, 0x00 /* dummyValue */, 0 /* dummyCount */,
					5 /* busyStatusPosition */, 6 /* busyCorrectPolarity */, 
					0xFE /* busyStatusMask */, 0 /* addrValueLength */, 0xFF /* timeoutMicroSec */);
				// On failure the response value goes into the message.
				spiApiResponse res = _api.WriteCmdFifoData(cmdParams, 0, new byte[] { }, true, true);
				if (res.Fail)
				{
					throw new ViperException(ErrorCodes.VerificationError, $" Failed to clear Flex Blocks - Status: {res.ResponseValue:X}  ");
				}
			}
		}

		/* Do not Validate Operation */
		public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
		{
			return false;
		}

		/* Do not Test Operation */
		public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
		{
			return false;
		}


		/* Operations has no setting or data so GetData routine is not used */
		public byte[] GetData(byte[] dat)
		{
			return null;
		}

		/* Operations has no setting or data so GetData routine is not used */
		public byte[] PutData(byte[] dat)
		{
			return null;
		}

		public string Get(string msg)
		{
			return null;
		}

		public string Put(string cmd)
		{
			return null;
		}

	}
}
