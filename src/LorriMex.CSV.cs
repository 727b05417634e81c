/*
 * Reads a delimited text file one character at a time and passes each parsed row to a delegate
 * supplied by the caller. The constructors check the path, encoding, delimiter and line code
 * through CreateInstance. Read can consume a header line first, then runs a small state machine
 * over the remaining characters that splits quoted and unquoted fields. For each completed row it
 * calls the CSVReadLineEventHandler with the field array, an error flag and a CSVError holding row
 * and column counters. The handler's return value decides whether reading goes on, and Read
 * reports whether it reached the end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace LorriMex.CSV
{
    /// <summary>
    /// Holds the settings checked at construction and reused by every call to Read; Read opens a
    /// new reader each time, so it can be called repeatedly, and HeaderValues and Error are
    /// overwritten by it.
    /// </summary>
    public class CSVReader
    {
        /// <summary>テキストファイルのエンコード</summary>
        private Encoding _enc;
        /// <summary>解析時エラー情報</summary>
        private CSVError _error;
        /// <summary>
        /// 直近で解析したファイルで発生したエラー情報
        /// </summary>
        public CSVError Error
        {
            // Holds default values (null message, zero counters) until Read delivers a row; after
            // that it holds the CSVError passed with the last row delivered, including the row on
            // which the handler chose to stop.
            get { return _error; }
        }
        /// <summary>解析対象のCSVファイルのパス</summary>
        private string _path = string.Empty;
        /// <summary>区切り文字</summary>
        private char _delimit = ',';
        /// <summary>改行コード</summary>
        private string _linecode = string.Empty;
        /// <summary>ヘッダ行が存在している時にtrueを格納する。初期値はtrue</summary>
        private bool _headerRead = true;
        /// <summary>ヘッダに記述されている項目名を格納する変数</summary>
        private string[] _headerValues;
        /// <summary>
        /// ヘッダに記述されている項目名を設定
        /// </summary>
        public string[] HeaderValues
        {
            // Null until Read runs with HeaderRead true on a file whose first line is not empty;
            // the array is that raw line split on the delimiter character, with none of the quote
            // handling the body loop applies.
            get { return _headerValues; }
        }
        /// <summary>
        /// 区切り文字の指定
        /// </summary>
        public char Delimit
        {
            get { return _delimit; }
            set
            {
                // Only comma and tab are accepted; any other character throws before the field is
                // assigned, so a failed assignment leaves the previous delimiter in place.
                if (value != ',' && value != '\t') throw new CSVDelimitException();
                _delimit = value;
            }
        }
        /// <summary>
        /// 値改行コードの指定
        /// </summary>
        public string LineCode
        {
            get { return _linecode; }
            set
            {
                // Accepted values are the platform newline, a lone CR and a lone LF; Read matches
                // this sequence character by character, so a two-character code such as CRLF ends
                // a row only when both characters arrive in that order.
                if ((value != Environment.NewLine) && (value != "\r") && (value != "\n"))
                    throw new CSVLineCodeException();
                _linecode = value;
            }
        }
        /// <summary>
        /// CSVファイルにヘッダ行（項目名が記述されている行）が存在している時にtrueを設定（初期値：true）
        /// </summary>
        public bool HeaderRead
        {
            get { return _headerRead; }
            // Read looks at this only when it starts; CreateInstance sets it back to true, so a
            // file without a header needs this set to false after construction.
            set { _headerRead = value; }
        }
        /// <summary>
        /// CSV解析エンジンのコンストラクタ
        /// </summary>
        /// <param name="path">CSVファイルのパス（呼び出し時に存在チェックを行います）</param>
        /// <param name="enc">読み取り時のエンコード</param>
        /// <exception cref="LorriMex.CSV.CSVLineCodeException">LorriMex.CSV.CSVReader.LineCodeへの代入時に使用できない文字が代入された場合</exception>
        /// <exception cref="LorriMex.CSV.CSVDelimitException">CSV.CSVReader.Delimitへの代入時に使用できない文字が代入された場合</exception>
        /// <exception type="System.IO.FileNotFoundException">指定したパスにファイルが存在しない場合</exception>
        public CSVReader(string path, Encoding enc)
        {
            // Defaults to a comma delimiter and the platform newline.
            this.CreateInstance(path, enc, ',', Environment.NewLine);
        }
        /// <summary>
        /// CSV解析エンジンのコンストラクタ
        /// </summary>
        /// <param name="path">CSVファイルのパス（呼び出し時に存在チェックを行います）</param>
        /// <param name="enc">読み取り時のエンコード</param>
        /// <param name="delimit">区切り文字</param>
        /// <exception cref="LorriMex.CSV.CSVLineCodeException">LorriMex.CSV.CSVReader.LineCodeへの代入時に使用できない文字が代入された場合</exception>
        /// <exception cref="LorriMex.CSV.CSVDelimitException">CSV.CSVReader.Delimitへの代入時に使用できない文字が代入された場合</exception>
        /// <exception type="System.IO.FileNotFoundException">指定したパスにファイルが存在しない場合</exception>
        public CSVReader(string path, Encoding enc, char delimit)
        {
            this.CreateInstance(path, enc, delimit, Environment.NewLine);
        }
        /// <summary>
        /// CSV解析エンジンのコンストラクタ
        /// </summary>
        /// <param name="path">CSVファイルのパス（呼び出し時に存在チェックを行います）</param>
        /// <param name="enc">読み取り時のエンコード</param>
        /// <param name="delimit">区切り文字</param>
        /// <param name="linecode">改行コード</param>
        /// <exception cref="LorriMex.CSV.CSVLineCodeException">LorriMex.CSV.CSVReader.LineCodeへの代入時に使用できない文字が代入された場合</exception>
        /// <exception cref="LorriMex.CSV.CSVDelimitException">CSV.CSVReader.Delimitへの代入時に使用できない文字が代入された場合</exception>
        /// <exception type="System.IO.FileNotFoundException">指定したパスにファイルが存在しない場合</exception>
        public CSVReader(string path, Encoding enc, char delimit, string linecode)
        {
            this.CreateInstance(path, enc, delimit, linecode);
        }
        /// <summary>
        /// 引数の設定からインスタンスの初期化を行います。
        /// </summary>
        /// <param name="path">CSVファイルのパス（呼び出し時に存在チェックを行います）</param>
        /// <param name="enc">読み取り時のエンコード</param>
        /// <param name="delimit">区切り文字</param>
        /// <param name="linecode">改行コード</param>
        private void CreateInstance(string path, Encoding enc, char delimit, string linecode)
        {
            // The existence check happens only here; Read opens the file again later, so the file
            // can still be removed or changed in between.
            if (!File.Exists(path))
            {
                throw new FileNotFoundException();
            }
            _path = path;
            _enc = enc;
            // Assigned through the properties so their checks apply; an invalid delimiter throws
            // before LineCode is reached.
            this.Delimit = delimit;
            this.LineCode = linecode;
            _headerRead = true;
        }
        /// <summary>
        /// CSVファイルを読み取ります。
        /// 読み取り完了までに引数に指定したイベントが実行されます。
        /// </summary>
        /// <param name="readEvent">CSVファイルの読み取り処理</param>
        /// <returns>実行結果（イベントで処理が中断された場合はfalse）</returns>
        /// <exception cref="System.ArgumentNullException">new instanceでイベントハンドラの生成を行わなかった場合。</exception>
        public bool Read(CSVReadLineEventHandler readEvent)
        {

            bool result = false;

            // The handler is the only way rows leave Read, so a null one is rejected before the
            // file is opened.
            if (readEvent == null)
            {
                throw new ArgumentNullException();
            }

            // csvCol counts delivered rows and the fields in the current row; textCol counts text
            // lines, by the last line-code character, and the value characters seen on the current
            // text line.
            RowCol csvCol = new RowCol();
            RowCol textCol = new RowCol();
            String errorMessage = String.Empty;
            char delimit = this.Delimit;
            String lineCode = this._linecode;
            // Position reached so far in matching the line code; it advances on each matching
            // character and is cleared only after a row is handed over before end of stream.
            int lineCodeIndex = 0;
            bool enclosed = false;
            bool delimitAppear = false;
            // Inside a quoted field, true when the previous character was a quote, so the next
            // character decides whether that was an escaped quote or the closing quote.
            bool read = false;
            bool emit = false;
            bool lineCodeAppear = false;

            StringBuilder sb = new StringBuilder();
            List<String> columns = new List<string>();

            char c;

            // With HeaderRead false, the first line is parsed as data like every other line.
            using (System.IO.StreamReader sr = new System.IO.StreamReader(_path, _enc))
            {
                result = false;

                // ヘッダを読むと設定されていた場合、最初にヘッダ行を読む
                if (_headerRead)
                {
                    // ReadLine ends the header at CR, LF or CRLF whatever LineCode holds, and the
                    // loop below continues from the character after it.
                    string header = sr.ReadLine();
                    // An empty or missing first line leaves HeaderValues as it was before this
                    // call.
                    if (!(string.IsNullOrEmpty(header)))
                        _headerValues = header.Split(this._delimit);
                }
                //文字単位で読む
                while (0 <= sr.Peek() | sr.EndOfStream)
                {
                    //最後まで読み込まれた時のフラグ
                    c = '\0';

                    // The loop condition stays true at end of stream, so the loop ends only
                    // through the breaks below; at end of stream c stays '\0' and this branch is
                    // skipped.
                    if (!sr.EndOfStream)
                    {
                        c = System.Convert.ToChar(sr.Read());

                        //囲み文字での囲みを見る
                        if (enclosed)
                        {
                            if (read)
                            {
                                // Two quotes in a row inside a quoted field form an escaped quote
                                // and the second one is emitted; for example the text "a""b"
                                // becomes a"b.
                                if (c == '\u0022')
                                {
                                    read = false;
                                    emit = true;
                                }
                                else if (c == delimit)
                                {
                                    // A delimiter right after the closing quote ends the field; a
                                    // character after it that is not a quote, the delimiter or the
                                    // expected line-code character is dropped.
                                    delimitAppear = true;
                                }
                                else if (c == lineCode[lineCodeIndex])
                                {
                                    // The line code after a closing quote ends the row, the same
                                    // way as outside quotes.
                                    lineCodeIndex++;
                                    if (lineCodeIndex == lineCode.Length)
                                        lineCodeAppear = true;
                                }
                            }
                            else
                            {
                                //"が来たら読み取り終了フラグtrueにする
                                if (c == '\u0022')
                                {
                                    // This may be the closing quote or the first half of an
                                    // escaped pair; the next character decides which.
                                    read = true;
                                }
                                else
                                {
                                    // Inside quotes every other character, including the
                                    // delimiter, CR and LF, becomes part of the value.
                                    emit = true;
                                }
                            }
                        }
                        else
                        {
                            //改行文字行を二重に囲みまくって出力する（""""A""""みたいに）ケースは対応しない

                            //改行の存在チェック
                            if (c == lineCode[lineCodeIndex])
                            {
                                // Line-code characters are never appended to the value; with CRLF,
                                // a CR followed by something other than LF leaves lineCodeIndex at
                                // 1.
                                lineCodeIndex++;
                                if (lineCodeIndex == lineCode.Length)
                                {
                                    lineCodeAppear = true;
                                }
                            }
                            //','
                            else
                            {
                                // An unquoted CR or LF that does not match the expected line-code
                                // position still ends the row, but the row is reported with the
                                // error flag set; for example a lone LF when LineCode is CRLF.
                                if (c == '\r' | c == '\n')
                                {
                                    lineCodeAppear = true;
                                    errorMessage = "\"で囲まれていない値に改行文字が含まれています。";
                                }
                                else if (c == '\u0022')
                                {
                                    //囲み文字を見つけたらフラグfalse→trueで二重に囲まれることを許容しない
                                    enclosed = true;
                                }
                                else if (c == delimit)
                                {
                                    // Outside quotes the delimiter ends the field without being
                                    // appended.
                                    delimitAppear = true;
                                }
                                else
                                {
                                    emit = true;
                                }
                            }
                        }

                        //行の終わり？
                        if (c == lineCode[lineCode.Length - 1])
                            textCol.Row++;
                    }
                    else
                    {
                        // Nothing was read at all (an empty file, or only the header line), so
                        // there is no row to report.
                        if (columns.Count == 0 && sb.Length == 0 && lineCodeIndex == 0 && !enclosed)
                            break;
                        //最後まで読み込みが終わっていたら値を出力して、行の終わりに強制する
                        emit = true;
                        // Forcing a row end here delivers a last line that has no trailing line
                        // code; a trailing delimiter still adds an empty last field, so a,b, at
                        // end of file yields the three values a, b and an empty string.
                        lineCodeAppear = true;
                    }

                    //値の出力
                    if (emit)
                    {
                        emit = false;

                        // textCol.Col advances only for value characters, so delimiters, quotes
                        // and line-code characters do not count; at end of stream it advances once
                        // even though nothing is appended.
                        textCol.Col++;
                        if (c != '\0')
                            sb.Append(c);
                    }

                    //列を出力するか
                    if (delimitAppear || lineCodeAppear)
                    {
                        // A field is closed by either a delimiter or a row end; the buffer is
                        // replaced, so the string already added is not affected by later appends.
                        columns.Add(sb.ToString());
                        sb = new StringBuilder();

                        // Set to the number of fields collected so far in this row.
                        csvCol.Col = columns.Count;
                        enclosed = false;
                        read = false;
                        emit = false;
                        delimitAppear = false;
                    }

                    //CSVの行で出力するか
                    if (lineCodeAppear)
                    {
                        //CSVの行数をインクリメント
                        csvCol.Row++;
                        // RowCol is a struct, so the CSVError takes a copy of both counters as
                        // they stand; later increments do not change errors already handed out.
                        _error = new CSVError(errorMessage, csvCol, textCol);
                        //外部から渡されたイベンの呼び出し
                        if (!readEvent(columns.ToArray(), 0 < errorMessage.Length, _error))
                        {
                            //処理の中断が発生したら読み込み処理の途中終了
                            result = true;
                            // The handler asked to stop, so result was set to true above and Read
                            // returns false.
                            break;
                        }
                        else
                        {
                            //処理が継続するよう要求された場合
                            //EOFに来てループ抜けると可変長対応（最後の値がない行がある）で動作しないので制御を入れる
                            if (!sr.EndOfStream)
                            {
                                // Per-row state is reset only when more characters follow; this is
                                // the only place lineCodeIndex returns to zero.
                                lineCodeIndex = 0;
                                enclosed = false;
                                delimitAppear = false;
                                read = false;
                                emit = false;
                                lineCodeAppear = false;

                                // The handler received a copy made by ToArray, and the next row
                                // needs a fresh, empty list.
                                columns = new List<string>();

                                errorMessage = string.Empty;
                            }
                            else
                            {
                                // A row that ends exactly at end of stream is the last one;
                                // stopping here keeps the end-of-stream branch from delivering the
                                // same fields a second time.
                                break;
                            }
                        }
                    }
                    //行の終わり
                    if (c == lineCode[lineCode.Length - 1])
                        textCol.Col = 0;
                }

                // ストリームを閉じる
                sr.Close();
                //リソース解放
                sr.Dispose();
            }

            // True when every row was delivered and false when the handler stopped the read; an
            // empty file, or one holding only a header, returns true without calling the handler.
            return (!result);
        }
    }

    /// <summary>
    /// 行数、列数情報
    /// </summary>
    public struct RowCol
    {
        /// <summary>
        /// 行
        /// </summary>
        public int Row;
        /// <summary>
        /// 列
        /// </summary>
        public int Col;
        /// <summary>
        /// 行数、列数情報
        /// </summary>
        /// <param name="row">行数</param>
        /// <param name="col">列数</param>
        public RowCol(int row, int col) { Row = row; Col = col; }
    }
    /// <summary>
    /// CSV解析中に発生したエラー情報
    /// </summary>
    public struct CSVError
    {
        /// <summary>
        /// エラーメッセージ
        /// </summary>
        public string Message;
        /// <summary>
        /// CSVファイルの行、列
        /// </summary>
        public RowCol CSV;
        /// <summary>
        /// 列指摘文字の行数列数
        /// </summary>
        public RowCol Text;
        /// <summary>
        /// CSV解析中に発生したエラー情報
        /// </summary>
        /// <param name="message">エラーメッセージ</param>
        /// <param name="csv">文字列のCSVファイルの行、列</param>
        /// <param name="text">列指摘文字の行数列数</param>
        public CSVError(string message, RowCol csv, RowCol text) { Message = message; CSV = csv; Text = text; }
    }

    /// <summary>
    /// CSV解析時に処理に使用できない改行コードが使用されていた時に発生する例外
    /// </summary>
    public class CSVLineCodeException : System.Exception
    {
        /// <summary>
        /// CSV解析時に処理対象の文字ではない文字列が代入された時に発生する例外
        /// </summary>
        public CSVLineCodeException() : base("指定された文字は改行コードではありません。") { }
    }

    /// <summary>
    /// CSV解析時に区切り文字として指定できない文字が代入された時に発生する例外
    /// </summary>
    public class CSVDelimitException : System.Exception
    {
        /// <summary>
        /// CSV解析時に区切り文字として指定できない文字が代入された時に発生する例外
        /// </summary>
        public CSVDelimitException() : base("指定された文字は区切り文字として認識できません。") { }
    }
    /// <summary>
    /// CSV読み取り1行毎に実行されるイベント
    /// </summary>
    /// <param name="values">読み取った列数分の配列</param>
    /// <param name="error">列読み取り中にエラーが発生したかの情報</param>
    /// <param name="errorInfo">エラーの詳細情報</param>
    /// <returns>
    /// 行の解析中にエラーが発生して解析中止：false
    /// ファイルの解析完了と次の行を解析するよう要求する場合はtrue
    /// </returns>
    public delegate bool CSVReadLineEventHandler(string[] values, bool error, CSVError errorInfo);
}
