MODULE Supervision
    ! Runs in the static background task: counts the minutes the station was blocked.
    PERS num nBlockedMinutes:=317;
    VAR bool bGateOpen;

    PROC main()
        WaitTime 60;
        IF bGateOpen nBlockedMinutes:=nBlockedMinutes+1;
    ENDPROC
ENDMODULE
