/*
 * Re-wraps generated C source text so that lines stay within a maximum length, copying it to a
 * writer and inserting line breaks where needed. Process pulls tokens one at a time from
 * NextToken, which splits the text at blanks, #, comment markers, quotes, CR LF pairs and
 * backslash-CR pairs, while ChangeState tracks whether the text is plain code, a string literal, a
 * one-line or multi-line comment, or a preprocessor line. When a token would end past the limit,
 * Process picks a break position that depends on that state, and BreakAtPosition writes the break,
 * the indent and any continuation marker. Whitespace is not written at once but held in a range
 * shared by WriteWhitespace, WriteToken and WriteNewLine, so blanks in front of an inserted break
 * are dropped. Only CR LF pairs count as line ends.
 */
using System;
using System.IO;
using System.Text;

namespace torneTec.TargetLink.Xcg
{

    /// <summary>
    /// Holds the line limits and the pending-whitespace range as fields, which Process and the
    /// write helpers read and update while the text is copied.
    /// </summary>
    public class TlCLineLengthPostProcessor
    {
        /// <summary>
        /// Lexical context at the current position; it decides where a line may be broken and what
        /// BreakAtPosition adds around the break.
        /// </summary>
        private enum State
        {
            normal,
            /// <summary>
            /// Inside a double-quoted literal; a break here ends with a backslash so the literal
            /// continues on the next line.
            /// </summary>
            const_string,
            /// <summary>
            /// After //; a break here starts the new line with // again.
            /// </summary>
            comment_one_line,
            comment_multi_line,
            /// <summary>
            /// From # up to a CR LF that does not follow a backslash; a break here ends with a
            /// backslash continuation.
            /// </summary>
            preproc
        };

        /// <summary>
        /// Kinds returned by NextToken, plus indent, which Process assigns itself; each kind drives
        /// ChangeState or a special case in Process.
        /// </summary>
        private enum TokenType
        {
            undefined,
            /// <summary>
            /// A single unescaped double quote, which opens or closes a literal.
            /// </summary>
            normal_string,
            startpreproc,
            startcomment,
            endcomment,
            startonelinecomment,
            /// <summary>
            /// A backslash directly before a CR; only the backslash belongs to this token.
            /// </summary>
            backslashbeforenewline,
            /// <summary>
            /// CR LF, or one blank or tab followed by CR LF.
            /// </summary>
            newline,
            token,
            /// <summary>
            /// A run of blanks and tabs.
            /// </summary>
            whitespace,
            /// <summary>
            /// Never returned by NextToken; Process relabels a whitespace run that directly follows
            /// a newline.
            /// </summary>
            indent
        };

        private Encoding currentEncoding;
        private int maxLineLength;
        /// <summary>
        /// Maximum indentation in levels; -1 turns the indentation cap off.
        /// </summary>
        private int maxReasonableIndent;
        /// <summary>
        /// Blanks per indentation level, taken from the length of the user indent string.
        /// </summary>
        private int userIndentBlanks;
        private char charLineFeed;
        private char charCarriageReturn;
        private char charSpace;
        private char charHorizontalTab;
        private char charStar;
        private char charSlash;
        private char charBackSlash;
        private char charNumberSign;
        private char charStringDelimiter;

        /// <summary>
        /// Start and exclusive end of a whitespace run that has been read but not written yet;
        /// equal values mean nothing is pending.
        /// </summary>
        private int whitespaceBufferStart;
        private int whitespaceBufferEnd;

        // Constructor with specific max line length and specific file encoding
        public TlCLineLengthPostProcessor(int maximumLineLength, int maximumReasonableIndent, Encoding charSetEncoding, string userIndent)
        {
            // Init sets the defaults and the delimiter characters first; the assignments below
            // then replace the three limits.
            Init();
            currentEncoding = charSetEncoding;
            maxLineLength = maximumLineLength;
            maxReasonableIndent = maximumReasonableIndent;
            // Only the length of userIndent counts, so an indent string made of one tab counts as
            // one blank.
            userIndentBlanks = userIndent.Length;
        }

        // Constructor with default settings
        private TlCLineLengthPostProcessor()
        {
            // Leaves the defaults from Init: 80 columns, no indentation cap and two blanks per
            // level.
            Init();
        }

        // Destructor
        ~TlCLineLengthPostProcessor()
        {
            // empty
        }

        // Main method. The only public method
        public void Process(
            char [] sourceCodeChars, 
            long codeLength,
            StreamWriter writer)
        {
            // Processing starts in normal state, so the text is taken not to begin inside a
            // comment, string or directive.
            State globalState = State.normal;
            TokenType currentTokenType = TokenType.undefined;
            // The previous kind is needed to spot an indent right after a newline and a backslash
            // continuation right before one.
            TokenType lastTokenType = TokenType.undefined;

            // positions of tokens in source code string
            long currentTokenPosition = 0;
            // Exclusive end of the current token; NextToken advances it, and the comment cut below
            // can pull it back.
            long nextTokenPosition = 0;

            // The value stays until the next indent or reset, so a break later in the line reuses
            // that line's own indent.
            int numOfIndentBlanks = 0; // length of indentation if line has been break after the indentation
            // Column cap for the indent, for example 14 levels of 2 blanks give 28; it only
            // applies when maxReasonableIndent is not -1.
            int maxBlanks = maxReasonableIndent * userIndentBlanks;
            // Source index counted as column zero of the current output line; BreakAtPosition and
            // the indent cap shift it, so nextTokenPosition minus this value gives the output
            // column of a token's end.
            long lastPositionOfLastNewlinePlusOne = 0; // current position minus position of last occured token newline
            // Source position of the last inserted break; a new break must lie beyond it, which
            // prevents repeated breaks at one place and rules out a break position of 0.
            long lastBreak = 0;
            long i = 0;
            long lastBegOfComment = 0;
            char char1OfBreakPosition = charSpace;
            bool continueUnbreakableComment = false;


            // loop through source code until last position
            while (nextTokenPosition < codeLength)
            {
                lastTokenType = currentTokenType;

                currentTokenPosition = nextTokenPosition;

                // identify next token position and type 
                currentTokenType = NextToken(sourceCodeChars, codeLength, ref nextTokenPosition);

                // check if unbreakable comment (for tracaibility: CTO code in comment) is finished with the current token
                if (TokenType.endcomment == currentTokenType)
                {
                    continueUnbreakableComment = false;
                }
                // alternatively mark the beginning of a comment
                else if (TokenType.startcomment == currentTokenType)
                {
                    // Recorded so MatchUnbreakableComment can later inspect the first characters
                    // of the open comment.
                    lastBegOfComment = currentTokenPosition;
                }
                // if the current state is a comment and the current token exceeds maximum line length
                // and we are not in an unbreakable comment...
                if ((State.comment_multi_line == globalState) || (State.comment_one_line == globalState))
                {
                    // Example with a limit of 80: a 200-character word inside a comment is cut to
                    // its first 80 characters here, and the remaining 120 are read as new tokens
                    // in the following rounds.
                    if ((nextTokenPosition - currentTokenPosition) > maxLineLength)
                    {
                        if (!(continueUnbreakableComment))
                        {
                            // simulate break position of maximum line length
                            nextTokenPosition = currentTokenPosition + maxLineLength;
                            // A break is written only when the token does not already start the
                            // line, so a long token at column zero is not preceded by an empty
                            // line.
                            if (currentTokenPosition > lastPositionOfLastNewlinePlusOne)
                                BreakAtPosition(numOfIndentBlanks, currentTokenPosition, ref lastPositionOfLastNewlinePlusOne, globalState, writer);
                        }
                    } // end if exceeded maximum line length
                }

                // save last position of newline +1
                if (TokenType.newline == currentTokenType)
                    lastPositionOfLastNewlinePlusOne = nextTokenPosition;

                // save the number of blanks of the line indent behind the last newline  (not inside a highline block)
                if (TokenType.newline == lastTokenType)
                {
                    // Only a whitespace run right after a newline counts as indent; its length is
                    // counted in characters, so each tab counts as one blank and is later written
                    // as one blank.
                    if (TokenType.whitespace == currentTokenType)
                    {
                        currentTokenType = TokenType.indent;
                        numOfIndentBlanks = (int)(nextTokenPosition - currentTokenPosition);
                        if ((-1 != maxReasonableIndent) && (numOfIndentBlanks > maxBlanks))
                        {
                            // max indentation might be violated!
                            // The line start moves by the blanks taken away, so the rest of the
                            // line is measured from the capped indent.
                            lastPositionOfLastNewlinePlusOne = lastPositionOfLastNewlinePlusOne + (numOfIndentBlanks - maxBlanks);
                            numOfIndentBlanks = maxBlanks;
                        }
                    }
                } // end if indentation at line start detected

                // Handle cases that exceed the maximum line length
                if (maxLineLength < nextTokenPosition - lastPositionOfLastNewlinePlusOne)
                {
                    // A value of 0 means no break, since it can never exceed lastBreak and the
                    // test below then fails.
                    long breakPosition = 0;
                    if (State.normal == globalState)
                    {
                        // In code the break goes before the whole token, so identifiers and
                        // operators are never split.
                        breakPosition = currentTokenPosition;
                    }
                    else if (State.preproc == globalState)
                    {
                        // In a preprocessor line the new indent is the width of the blank run in
                        // front of the token, counted below.
                        numOfIndentBlanks = 0;
                        if (lastTokenType == TokenType.whitespace)
                        {
                            // Example: for X, two blanks and Y with Y at index 3, the walk reads
                            // indexes 2, 1 and 0, counts two blanks and breaks at index 1, so both
                            // blanks move to the new line after the backslash; only spaces are
                            // counted, a tab stops the walk.
                            i = currentTokenPosition - 1;
                            char1OfBreakPosition = sourceCodeChars[i];
                            while (char1OfBreakPosition == charSpace)
                            {
                                i--;
                                char1OfBreakPosition = sourceCodeChars[i];
                                numOfIndentBlanks++;
                            }
                            breakPosition = i + 1;
                        }
                        else
                        {
                            breakPosition = currentTokenPosition;
                        }
                    }
                    else if (State.comment_multi_line == globalState)
                    {
                        if (TokenType.endcomment == currentTokenType)
                        {
                            breakPosition = nextTokenPosition;
                            WriteToken(currentTokenPosition, breakPosition, sourceCodeChars, writer);
                            currentTokenPosition = breakPosition;
                        }
                        else if ((continueUnbreakableComment) || (MatchUnbreakableComment(sourceCodeChars, lastBegOfComment, nextTokenPosition)))
                        {
                            continueUnbreakableComment = true; // we have to continue in the next token anyway
                        }
                        else
                        {
                            // Otherwise the comment is cut exactly at the limit: the characters up
                            // to that column are written here and only the rest stays as the
                            // current token. Example: limit 80, line start 1000 and a token at
                            // 1075 to 1090 write 1075 to 1079 before the break.
                            breakPosition = lastPositionOfLastNewlinePlusOne + maxLineLength;
                            WriteToken(currentTokenPosition, breakPosition, sourceCodeChars, writer);
                            currentTokenPosition = breakPosition;
                        }
                    }
                    else if ((State.comment_one_line == globalState) || (State.const_string == globalState))
                    {
                        // The same hard cut applies to // comments and string literals;
                        // BreakAtPosition then adds // or a backslash continuation.
                        breakPosition = lastPositionOfLastNewlinePlusOne + maxLineLength;
                        WriteToken(currentTokenPosition, breakPosition, sourceCodeChars, writer);
                        currentTokenPosition = breakPosition;
                        // handle a special case: numOfIndentBlanks is only valid for PREPROC and OneLine
                        if (State.const_string == globalState)
                            numOfIndentBlanks = 0;
                    }

                    // A break is inserted only past the previous one, only when the rest of the
                    // token then fits behind the indent, and never right before a backslash
                    // continuation; otherwise the token stays on the long line and the test
                    // repeats at the next token.
                    if ((lastBreak < breakPosition) && 
                        ((nextTokenPosition - currentTokenPosition) <= (maxLineLength - numOfIndentBlanks)) && 
                        (TokenType.backslashbeforenewline != currentTokenType))
                    {
                        // Break Line inserted! 
                        BreakAtPosition(numOfIndentBlanks, breakPosition, ref lastPositionOfLastNewlinePlusOne, globalState, writer);
                        lastBreak = breakPosition;
                        // Break Line inserted! 
                    }
                    else
                    { 
                        // we are in the middle of a long token without trailing breaking character (e.g. long string literal or long filepath)
                        // no breaking here (but breaking at the next break character only)
                    }
                }

                // write token to writer
                if (TokenType.indent == currentTokenType)
                    WriteBlanks(numOfIndentBlanks, writer);
                else if (TokenType.whitespace == currentTokenType)
                    WriteWhitespace(currentTokenPosition, nextTokenPosition);
                else
                    WriteToken(currentTokenPosition, nextTokenPosition, sourceCodeChars, writer);

                // The state changes after the token has been written, so a token that opens a
                // comment or string is still handled under the state before it.
                ChangeState(currentTokenType, lastTokenType, ref globalState);

            } // end while - loop through all tokens
        }

        /// <summary>
        /// Moves between states on the kind of token just read; every other state leads only back
        /// to normal, so states never nest, and a comment marker inside a string or a quote inside
        /// a comment changes nothing.
        /// </summary>
        private static void ChangeState(TokenType tokenType, TokenType lastTokenType, ref State state)
        {
            switch (state)
            {
                case State.normal: // leaving normal, can go to: const_string, comment_one_line, comment_multi_line, preproc
                    if (TokenType.startpreproc == tokenType)
                        state = State.preproc;
                    else if (TokenType.normal_string == tokenType)
                        state = State.const_string;
                    else if (TokenType.startcomment == tokenType)
                        state = State.comment_multi_line;
                    else if (TokenType.startonelinecomment == tokenType)
                        state = State.comment_one_line;
                    break;
                case State.preproc: // peroc ends with newline
                    // A newline directly after a backslash continuation keeps the preprocessor
                    // state for the next line.
                    if ((TokenType.newline == tokenType) && (TokenType.backslashbeforenewline != lastTokenType))
                        state = State.normal;
                    break;
                case State.const_string: // const_string ends with another string delimiter "
                    if (TokenType.normal_string == tokenType)
                        state = State.normal;
                    break;
                case State.comment_one_line: // one_line ends with newline
                    if (TokenType.newline == tokenType)
                        state = State.normal;
                    break;
                case State.comment_multi_line: // multi_line ends with */
                    if (TokenType.endcomment == tokenType)
                        state = State.normal;
                    break;
            }
        }

        private static bool MatchUnbreakableComment(char[] sourceCodeChars, long start, long end)
        {
            string haystack = String.Empty;
            if (6 <= (end - start))
            {
                for (int i = 0; i < 6; i++)
                {
                    haystack += sourceCodeChars[start + i];
                }

                if (haystack.StartsWith(@"/* CTO"))
                {
                    return true;
                }
            }
            return false;
        }

        private void SetMaxLineLength(int maximumLineLength)
        {
            maxLineLength = maximumLineLength;
        }

        private void SetMaxReasonableIndent(int maximumReasonableIndent)
        {
            maxReasonableIndent = maximumReasonableIndent;
        }

        private void SetUserIndent(string userIndent)
        {
            userIndentBlanks = userIndent.Length;
        }

        /// <summary>
        /// Defaults used by both constructors; the character fields hold the fixed delimiters that
        /// NextToken and the write helpers compare against.
        /// </summary>
        private void Init()
        {
            maxLineLength = 80;
            // -1 turns the indentation cap off.
            maxReasonableIndent = -1;
            userIndentBlanks = 2;

            charCarriageReturn = '\r';
            charLineFeed = '\n';
            charSpace = ' ';
            charHorizontalTab = '\t';
            charStar = '*';
            charSlash = '/';
            charBackSlash = '\\';
            charNumberSign = '#';
            charStringDelimiter = '\"';
        }

        /// <summary>
        /// Writes a line break for a break at breakPosition and sets lineStartPosition to
        /// breakPosition minus everything written on the new line, so source characters after the
        /// break are measured at their real output column. Example: normal code with indent 4 and a
        /// break at 500 writes five blanks and sets the line start to 495.
        /// </summary>
        private void BreakAtPosition(int indentBlanks, long breakPosition, ref long lineStartPosition, State currentState, StreamWriter writer)
        {
            long remainingPosition = breakPosition;
            // Preprocessor lines and string literals need a trailing backslash so the C compiler
            // joins the two lines again.
            if ((State.preproc == currentState) || (State.const_string == currentState))
            {
                WriteChar(charBackSlash, writer);
            }
            WriteNewLine(writer);
            // When the cap is on and the indent has reached the capped width, the indent is
            // written as is, with no extra blank for code.
            if ((-1 != maxReasonableIndent)
                && (indentBlanks >= maxReasonableIndent * userIndentBlanks)
                )
            {
                WriteBlanks(indentBlanks, writer);
                remainingPosition = remainingPosition - indentBlanks;
            }
            else
            {
                if (State.normal == currentState)
                {
                    // Continued code gets one blank more than its line's indent.
                    WriteBlanks(indentBlanks + 1, writer);
                    remainingPosition = remainingPosition - (indentBlanks + 1);
                }
                else
                {
                    WriteBlanks(indentBlanks, writer);
                    remainingPosition = remainingPosition - indentBlanks;
                }
            }
            // additional requirements in this case
            if (State.comment_one_line == currentState)
            {
                // A continued // comment needs its own marker, and these two characters count
                // toward the new line's length.
                WriteChar(charSlash, writer);
                WriteChar(charSlash, writer);
                remainingPosition = remainingPosition - 2;
            }

            lineStartPosition = remainingPosition;
        }

        // Method NextToken returns the next short sequence of chars as string which MUST be treated as one token (not allowed to be broken in lines) 
        private TokenType NextToken(char[] sourceCodeChars, long stringLength, ref long position)
        {
            // Default kind: text that starts with no special character, and the last character of
            // the input, come back as token.
            TokenType tokenType = TokenType.token;
            bool foundToken = false;
            long i = position;
            char nextChar = ' ';
            // Characters after i read ahead for multi-character markers; they stay blanks when
            // seven or fewer characters remain at the token start.
            char succ1NextChar = ' ';
            char succ2NextChar = ' ';
            char succ3NextChar = ' ';
            char succ4NextChar = ' ';
            char succ5NextChar = ' ';
            while ((!foundToken) && (i < stringLength))
            {
                // Reaching the last character ends the token after it, whatever that character is.
                if (i >= (stringLength - 1))
                {
                    foundToken = true;
                    position = (i + 1); // return always the position after the tokens last byte!
                    break;
                }
                nextChar = sourceCodeChars[i];
                succ1NextChar = sourceCodeChars[i + 1];
                if (i + 6 < stringLength)
                {
                    succ2NextChar = sourceCodeChars[i + 2];
                    succ3NextChar = sourceCodeChars[i + 3];
                    succ4NextChar = sourceCodeChars[i + 4];
                    succ5NextChar = sourceCodeChars[i + 5];
                }

                // The first character decides the kind; the branches below either finish a
                // fixed-length token at once or start a run that the else part extends.
                if ((i == position) && (i < (stringLength - 1)))
                {
                    if (charNumberSign == nextChar)
                    {
                        tokenType = TokenType.startpreproc;
                        // Only the # itself; the directive name follows as ordinary tokens.
                        position += 1;
                        foundToken = true;
                    }
                    else if (charSlash == nextChar)
                    {
                        if (charSlash == succ1NextChar)
                        {
                            tokenType = TokenType.startonelinecomment;
                        }
                        else if (charStar == succ1NextChar)
                        {
                            tokenType = TokenType.startcomment;
                            if ((succ2NextChar == ' ') && (succ3NextChar == 'C') && (succ4NextChar == 'T') && (succ5NextChar == 'O'))
                            {
                                position += 4;
                            }
                        }
                        // A slash followed by neither / nor * also ends here, as a two-character
                        // token together with the character after it.
                        position += 2;

                        foundToken = true;
                    }
                    else if ((charStar == nextChar) && (charSlash == succ1NextChar))
                    {
                        tokenType = TokenType.endcomment;
                        position += 2;
                        foundToken = true;
                    }
                    else if ((charBackSlash == nextChar) && (charCarriageReturn == succ1NextChar))
                    {
                        tokenType = TokenType.backslashbeforenewline;
                        // Only the backslash; the CR LF after it becomes the next token.
                        position += 1;
                        foundToken = true;
                    }
                    else if ((charCarriageReturn == nextChar) && (charLineFeed == succ1NextChar))
                    {
                        tokenType = TokenType.newline;
                        position += 2;
                        foundToken = true;
                    }
                    else if ((charStringDelimiter == nextChar) && (charBackSlash != sourceCodeChars[i - 1]))
                    {
                        tokenType = TokenType.normal_string;
                        position += 1;
                        foundToken = true;
                    }
                    else if ((charHorizontalTab == nextChar) || (charSpace == nextChar))
                    {
                        // One blank or tab in front of CR LF is folded into the newline token.
                        if ((charCarriageReturn == succ1NextChar) && (charLineFeed == sourceCodeChars[i + 2]))
                        {
                            tokenType = TokenType.newline;
                            position += 3;
                            foundToken = true;
                        }
                        else
                        {
                            tokenType = TokenType.whitespace;
                            i++;
                        }
                    }
                    else
                    {
                        tokenType = TokenType.token;
                        i++;
                    }
                }
                else
                {
                    if (TokenType.token == tokenType)
                    {
                        // Extending a run: a token stops before any character that could start one
                        // of the special tokens, and position then points at that character.
                        if (i == (stringLength - 1))
                        {
                            foundToken = true;
                            position = (i + 1); // return always the position after the tokens last byte!
                        }
                        else if (
                            (charNumberSign == nextChar) ||
                            ((charSlash == nextChar) && ((charSlash == succ1NextChar) || (charStar == succ1NextChar))) ||
                            ((charStar == nextChar) && (charSlash == succ1NextChar)) ||
                            ((charBackSlash == nextChar) && (charCarriageReturn == succ1NextChar)) ||
                            ((charCarriageReturn == nextChar) && (charLineFeed == succ1NextChar)) ||
                            ((charStringDelimiter == nextChar) || (charHorizontalTab == nextChar) || (charSpace == nextChar))
                            )
                        {
                            foundToken = true;
                            position = i; // return always the position of the tokens last byte!
                        }
                        else
                        {
                            i++;
                        }
                    }
                    else if (TokenType.whitespace == tokenType)
                    {
                        // A whitespace run stops at the first character that is neither blank nor
                        // tab.
                        if ((charSpace != nextChar) && (charHorizontalTab != nextChar))
                        {
                            foundToken = true;
                            position = i;
                        }
                        else
                        {
                            i++;
                        }
                    }
                    else if (TokenType.normal_string == tokenType)
                    {
                        if ((charBackSlash != nextChar) && (charStringDelimiter == succ1NextChar))
                        {
                            position = i + 2;
                            foundToken = true;
                        }
                        else
                        {
                            i++;
                        }
                    }
                }
            }
            // position now holds the exclusive end of the token.
            return tokenType;
        }

        // Function writes numberOfBlanks blank character ' ' to writer stream
        private void WriteBlanks(int numberOfBlanks, StreamWriter writer)
        {
            for (int i = 0; i < numberOfBlanks; i++)
            {
                WriteChar(charSpace, writer);
            }
        }

        // Function writes block of chracters from sourceCodeChars to writer stream
        private void WriteToken(long startPosition, long nextTokenPosition, char[] sourceCodeChars, StreamWriter writer)
        {
            // Pending whitespace is written first by starting the copy at its beginning, which
            // requires that run to end where this token begins; the range is then marked empty.
            if (whitespaceBufferStart != whitespaceBufferEnd)
            {
                startPosition = whitespaceBufferStart;
                whitespaceBufferStart = whitespaceBufferEnd;
            }
            // An end before the start means the positions are out of step, and a
            // LineLengthException stops processing.
            if (nextTokenPosition < startPosition)
            {
                throw new LineLengthException("position mismatch during line length processing");
            }
            // Positions are narrowed to int here because the writer takes int offsets.
            writer.Write(sourceCodeChars, (int)startPosition, (int)(nextTokenPosition - startPosition));
        }

        // Function writes single newline encoded as per OutputEncoding
        private void WriteNewLine(StreamWriter writer)
        {
            // Pending whitespace is discarded, so blanks in front of an inserted break never end
            // up at the end of a line.
            whitespaceBufferStart = whitespaceBufferEnd;
            WriteChar(charCarriageReturn, writer);
            WriteChar(charLineFeed, writer);
        }

        // Function writes single char c to writer stream
        private void WriteChar(char charToWrite, StreamWriter writer)
        {
            writer.Write(charToWrite);
        }

        private void WriteWhitespace(long startPosition, long nextTokenPosition)
        { // ignore leading whitespace and delayed
            // Only the range is stored; WriteToken writes it in front of the next token, and
            // WriteNewLine drops it.
            whitespaceBufferStart = (int)startPosition;
            whitespaceBufferEnd = (int)nextTokenPosition;
        }

    }
}
