/*
 * Converts one message of a serial protocol between its fields (descriptor, address, separator,
 * data) and its text form, and defines the exception raised when that conversion fails. Reading
 * MsgString formats the fields as uppercase hex in a layout chosen by the descriptor; assigning
 * MsgString trims, uppercases, checks the length and separator, and fills in the fields. Parsing
 * compares against the current Separator, so every constructor sets Separator before anything
 * else. The constants at the end derive each field's position and each accepted message length
 * from the field widths.
 */
using System;

namespace Alrinor.Scanning.P20
{
    public class BaseBoardSerialMessage
    {
        // fields + properties
        private BaseBoardSerialMessageDescriptors descriptor;
        ushort address;
        /// <summary>
        /// Used both when formatting and as the expected character when a long message is parsed,
        /// so changing it changes what input is accepted.
        /// </summary>
        char separator;
        ushort data;

        public BaseBoardSerialMessageDescriptors Descriptor
        {
            get { return descriptor; }
            set { descriptor = value; }
        }

        public ushort Address
        {
            get { return address; }
            set { address = value; }
        }

        public char Separator
        {
            get { return separator; }
            set { separator = value; }
        }

        public ushort Data
        {
            get { return data; }
            set { data = value; }
        }

        public string MsgString
        {
            get
            {
                string output = "";

                // Each case picks a layout; an Undef or any other unlisted descriptor falls to the
                // default and throws instead of returning text.
                switch (Descriptor)
                {
                    case BaseBoardSerialMessageDescriptors.Set:
                    case BaseBoardSerialMessageDescriptors.Return:
                        // Example: Address 0x1A, Data 0xFF and the default separator give the
                        // descriptor character, "1A", "=", "00FF", which is eight characters,
                        // LongMsgLength. ToUpper covers the whole string, descriptor and separator
                        // included.
                        output = string.Format("{0}{1:x2}{2}{3:x4}", (char)(byte)Descriptor, Address, Separator, Data).ToUpper();
                        break;
                    case BaseBoardSerialMessageDescriptors.Get:
                        output = string.Format("{0}{1:x2}", (char)(byte)Descriptor, Address).ToUpper();
                        break;
                    case BaseBoardSerialMessageDescriptors.Note:
                        // Note messages carry a three-digit Address instead of the usual two,
                        // matching NoteLength in the parser.
                        output = string.Format("{0}{1:x3}", (char)(byte)Descriptor, Address).ToUpper();
                        break;
                    case BaseBoardSerialMessageDescriptors.Error:
                        // Error messages put three hex digits of Data, not Address, directly after
                        // the descriptor.
                        output = string.Format("{0}{1:x3}", (char)(byte)Descriptor, Data).ToUpper();
                        break;
                    default:
                        throw new BaseBoardMessageException(
                            string.Format("Message has unhandled Descriptor ({0})!", Descriptor.ToString()));
                }

                return output;
            }
            set
            {
                string msg = value.ToUpper();
                msg = msg.Trim();
                int msgLength = msg.Length;
                if (msgLength == 0)
                {
                    throw new BaseBoardMessageException("Message is empty!");
                }

                // Descriptor is assigned before any validation, so a parse that throws afterwards
                // still leaves this field changed. Casting an unknown character does not fail
                // here; the default case below rejects it.
                this.Descriptor = (BaseBoardSerialMessageDescriptors)(byte)msg[0];

                switch (Descriptor)
                {
                    case BaseBoardSerialMessageDescriptors.Set:
                    case BaseBoardSerialMessageDescriptors.Get:
                    case BaseBoardSerialMessageDescriptors.Return:
                        // Set, Get and Return all accept either the three-character form with no
                        // data or the eight-character form with separator and data.
                        if (!((msgLength == ShortMsgLength) || (msgLength == LongMsgLength)))
                        {
                            throw new BaseBoardMessageException(
                                string.Format("Message ({0}) has wrong length ({1})!", msg, msgLength));                            
                        }

                        string addressString = msg.Substring(AddressPosition, AddressLength);
                        // Convert.ToUInt16 throws FormatException rather than
                        // BaseBoardMessageException when the two characters are not hex digits.
                        this.Address = Convert.ToUInt16(addressString, 16);
                        
                        // A short message leaves Data at whatever value it already held.
                        if (msgLength == LongMsgLength)
                        {
                            if (msg[SeparatorPosition] != Separator)
                            {
                                throw new BaseBoardMessageException(
                                    string.Format("Message ({0}) has wrong Separator ({1})!", msg, msg[SeparatorPosition]));
                            }

                            string dataString = msg.Substring(DataPosition, DataLength);
                            this.Data = Convert.ToUInt16(dataString, 16);
                        }

                        break;
                    case BaseBoardSerialMessageDescriptors.Note:
                        if (msgLength != NoteMsgLength)
                        {
                            throw new BaseBoardMessageException(
                                string.Format("Message ({0}) has wrong length ({1})!", msg, msgLength));                            
                        }

                        string addressNoteString = msg.Substring(AddressPosition, NoteLength);
                        this.Address = Convert.ToUInt16(addressNoteString, 16);
                        
                        break;
                    case BaseBoardSerialMessageDescriptors.Error:
                        if (msgLength != ErrorMsgLength)
                        {
                            throw new BaseBoardMessageException(
                                string.Format("Message ({0}) has wrong length ({1})!", msg, msgLength));                            
                        }

                        string errorString = msg.Substring(AddressPosition, ErrorLength);
                        this.Data = Convert.ToUInt16(errorString, 16);
                        
                        break;
                    default:
                        throw new BaseBoardMessageException(
                            string.Format("Message ({0}) has wrong Descriptor ({1})!", msg, msg[0]));
                }
            }
        }

        // Publics
        public BaseBoardSerialMessage(
            BaseBoardSerialMessageDescriptors aDesc, 
            ushort anAddress, 
            ushort aData = 0)
        {
            // Separator is always reset to the default, so a message built here formats with '='.
            this.Descriptor = aDesc;
            this.Address = anAddress;
            this.Separator = DefaultSeparator;
            this.Data = aData;
        }

        public BaseBoardSerialMessage(string aMessageString)
        {
            // Must come before MsgString, because parsing a long message checks its separator
            // against this property.
            this.Separator = DefaultSeparator;
            this.MsgString = aMessageString;
        }

        public BaseBoardSerialMessage()
        {
            this.Separator = DefaultSeparator;
            this.Descriptor = BaseBoardSerialMessageDescriptors.Undef;
            this.Data = 0;
            this.Address = 0;
        }

        public const char DefaultSeparator = '=';
        public const int DescriptorLength = 1;
        public const int AddressLength = 2;
        public const int ErrorLength = 3;
        public const int NoteLength = 3;
        public const int SeparatorLength = 1;
        public const int DataLength = 4;

        public const int DescriptorPosition = 0;
        /// <summary>
        /// Positions work out to Address at 1, Separator at 3 and Data at 4.
        /// </summary>
        public const int AddressPosition = DescriptorPosition + DescriptorLength;
        public const int SeparatorPosition = AddressPosition + AddressLength;
        public const int DataPosition = SeparatorPosition + SeparatorLength;

        /// <summary>
        /// Error and Note messages are 4 characters, short messages 3 and long messages 8.
        /// </summary>
        public const int ErrorMsgLength = DescriptorLength + ErrorLength;      
        public const int NoteMsgLength = DescriptorLength + NoteLength;      
        public const int ShortMsgLength = DescriptorLength + AddressLength;   
        public const int LongMsgLength = DescriptorLength + AddressLength + SeparatorLength + DataLength;
    }

    /// <summary>
    /// Raised for empty input, a wrong length, a wrong separator or an unknown descriptor when
    /// parsing, and for an unhandled descriptor when formatting.
    /// </summary>
    public class BaseBoardMessageException : Exception
    {
        public BaseBoardMessageException()
        { }

        public BaseBoardMessageException(string message)
        : base(message)
        { }

        public BaseBoardMessageException(string message, Exception innerException)
        : base(message, innerException)
        { }
    }
}
