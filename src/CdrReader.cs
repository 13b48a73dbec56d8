using System;
using System.Windows;
using System.IO;

public sealed class CdrReader
{
    private byte[] headerBuffer = new byte[8];
    private byte[] intBuffer = new byte[4];
    public byte[] Payload;
    private FileStream fileStream;
    public CdrReader()
    {
    }
    public FileStream OpenFile(string path)
    {
        this.fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return this.fileStream;
    }
    public void CloseFile()
    {
        this.fileStream.Close();
    }
    public unsafe void ReadHeaderPair(out int first, out int second)
    {
        if (this.fileStream.Read(this.headerBuffer, 0, 8) != 8)
        {
            MessageBox.Show("Ошибка чтения файла", "Ошибка!", MessageBoxButton.OK);
            first = 0;
            second = 0;
            return;
        }
        fixed (byte* ptr = &this.headerBuffer[0])
        {
            first = *(int*)ptr;
            second = *(int*)(ptr + 4);
        }
    }
    public unsafe void ReadInt32(out int value)
    {
        if (this.fileStream.Read(this.intBuffer, 0, 4) != 4)
        {
            MessageBox.Show("Ошибка чтения файла", "Ошибка!", MessageBoxButton.OK);
            value = 0;
            return;
        }
        fixed (byte* ptr = &this.intBuffer[0])
        {
            value = *(int*)ptr;
        }
    }
    public unsafe void ReadBlock(out int value, int length)
    {
        if (length < 0 || length > this.fileStream.Length - this.fileStream.Position)
        {
            MessageBox.Show("Ошибка чтения файла", "Ошибка!", MessageBoxButton.OK);
            this.Payload = new byte[0];
            value = 0;
            return;
        }
        this.Payload = new byte[length];
        if (this.fileStream.Read(this.Payload, 0, length) != length)
        {
            MessageBox.Show("Ошибка чтения файла", "Ошибка!", MessageBoxButton.OK);
        }
        if (this.Payload.Length < 4)
        {
            value = 0;
            for (int i = 0; i < this.Payload.Length; i++)
            {
                value |= this.Payload[i] << (8 * i);
            }
            return;
        }
        fixed (byte* ptr = &this.Payload[0])
        {
            value = *(int*)ptr;
        }
    }
    public string FourCcToString(int fourCc)
    {
        char[] array = new char[4];
        array[0] = (char)(fourCc & 255);
        array[1] = (char)(fourCc >> 8 & 255);
        array[2] = (char)(fourCc >> 16 & 255);
        array[3] = (char)(fourCc >> 24 & 255);
        return new string(array);
    }
    public void SkipBytes(int count)
    {
        this.fileStream.Seek(count, SeekOrigin.Current);
    }
    public int ReadCdrHeader()
    {
        int riffId;
        int riffSize;
        ReadHeaderPair(out riffId, out riffSize);
        int formType;
        ReadInt32(out formType);
        if (FourCcToString(riffId) != "RIFF" || FourCcToString(formType).Substring(0, 3) != "CDR")
        {
            CloseFile();
            return 0;
        }
        else
        {
            return riffSize;
        }
    }
}

internal static class Program
{
    [System.STAThread]
    [System.Diagnostics.DebuggerNonUserCode()]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
    private static void Main()
    {
        CDRviewerX.App.Launch();
    }
}
